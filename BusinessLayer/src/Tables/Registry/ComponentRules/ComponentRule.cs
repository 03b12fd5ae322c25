/*
 * Forms a chain of registry rules in which SetComponent asks each rule in turn whether it applies
 * to a record. The first rule that applies returns an identifier and sibling records from
 * SetComponents, and both go to X64ComponentRegistryHelper.SetX64Component. A record that no rule
 * accepts is left untouched. SetSuccessor returns its argument, so a chain can be built as
 * a.SetSuccessor(b).SetSuccessor(c).
 */
using System.Collections.Generic;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry.ComponentRules
{
    abstract class ComponentRule
    {
        private ComponentRule _successor;

        protected abstract bool IsApplicable(RegistryRecord record);

        protected abstract Identifier SetComponents(RegistryRecord record, out IEnumerable<RegistryRecord> siblingRecords);

        public void SetComponent(RegistryRecord record)
        {
            if (IsApplicable(record))
            {
                IEnumerable<RegistryRecord> siblingRecords;
                X64ComponentRegistryHelper.SetX64Component(SetComponents(record, out siblingRecords), siblingRecords);
            }
            else if (_successor != null)
            {
                _successor.SetComponent(record);
            }
        }

        public static void SetOrphanRegistryComponents()
        {
            X64ComponentRegistryHelper.SetDefaultRegistryComponents();
        }

        public ComponentRule SetSuccessor(ComponentRule successor)
        {
            _successor = successor;
            return _successor;
        }
    }
}
