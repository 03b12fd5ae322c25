/*
 * Computes a sequence number for a new action in an InstallExecuteSequence-style list from the
 * records that its ActionsBefore and ActionsAfter sets name. SequenceOfInsertedAction is the only
 * entry point and sends the action to an after, before or between strategy. Each strategy reads
 * the existing sequences through the min, max, next and previous lookups and places the new value
 * halfway into the free gap. When the placement cannot be made, a strategy logs a warning and
 * returns null. The list is only read and is never changed here.
 */
using BusinessLayer.Tables.Misc;
using BusinessLayer.Tables.Misc.Interfaces;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BusinessLayer.Utils
{
    internal static class ExecuteSequenceHelper
    {
        /// <summary>
        /// Returns null when no position can be found and throws when the action names no
        /// neighbours on either side. A side only counts as given when its collection is not null
        /// or empty.
        /// </summary>
        public static int? SequenceOfInsertedAction(List<IExecuteSequenceRecord> valueList, ActionBase action)
        {
            if (action.ActionsBefore.IsNullOrEmpry() && action.ActionsAfter.IsNullOrEmpry())
            {
                throw new ArgumentException("preceding and following action can not be null or empty");
            }

            if (!action.ActionsBefore.IsNullOrEmpry() && action.ActionsAfter.IsNullOrEmpry())
            {
                return SequenceOfInsertedActionAfter(valueList, action);
            }

            if (!action.ActionsAfter.IsNullOrEmpry() && action.ActionsBefore.IsNullOrEmpry())
            {
                return SequenceOfInsertedActionBefore(valueList, action);
            }

            // Both sides are named here, but the between strategy can still fall back to one side
            // when the other names no record that has a sequence.
            return SequenceOfInsertedActionBetween(valueList, action);
        }

        /// <summary>
        /// Places the action after the highest sequence among its preceding actions, halfway to the
        /// next non-negative sequence in the list.
        /// </summary>
        private static int? SequenceOfInsertedActionAfter(List<IExecuteSequenceRecord> valueList, ActionBase action)
        {
            if (!HasAnyItems(valueList, action.ActionsBefore, true))
            {
                Logger.Log(LogLevel.Warn, "Can not insert {0} action in to the InstallExecuteSequence. Preceding actions not found.", action.Name);
                return null;
            }

            int maxSequence = GetMaxSequence(valueList, action.ActionsBefore);
            int nextSequence = GetNextPositiveSequence(valueList, maxSequence);

            int newSequence;

            // If nothing comes after the preceding actions, the new action goes 100 past them, for
            // example 1000 gives 1100. When the highest preceding sequence is 0, the result is
            // 100.
            if (maxSequence == 0 && nextSequence == -1)
            {
                newSequence = 100;
            }
            else if (nextSequence == -1)
            {
                newSequence = maxSequence + 100;
            }
            else
            {
                // A negative highest preceding sequence is treated as 0, so the gap is measured
                // from zero.
                if (maxSequence < 0)
                {
                    maxSequence = 0;
                }

                // If the gap is 1 or less, there is no free integer between the two values, so the
                // next sequence is reused. For example, 1000 and 1001 give 1001.
                if (nextSequence - maxSequence <= 1)
                {
                    newSequence = nextSequence;
                }
                else
                {
                    // Float division is truncated toward zero. For example, max 1000 and next 1500
                    // give an increment of 250 and a result of 1250.
                    int incremental = (int)((nextSequence - maxSequence) / 2F);
                    newSequence = maxSequence + incremental;
                }
            }

            return newSequence;
        }

        /// <summary>
        /// Places the action before the lowest sequence among its following actions. The result is
        /// null when that sequence is negative.
        /// </summary>
        private static int? SequenceOfInsertedActionBefore(List<IExecuteSequenceRecord> valueList, ActionBase action)
        {
            if (!HasAnyItems(valueList, action.ActionsAfter, true))
            {
                Logger.Log(LogLevel.Warn, "Can not insert {0} action in to the InstallExecuteSequence. Following actions not found.", action.Name);
                return null;
            }

            int minSequence = GetMinSequence(valueList, action.ActionsAfter);

            if (minSequence < 0)
            {
                Logger.Log(LogLevel.Warn, "Can not insert {0} action in to the InstallExecuteSequence. Following action has negative sequence.", action.Name);
                return null;
            }

            int newSequence;

            // A following sequence of 0 leaves no room below it, so 0 is shared and a warning is
            // logged.
            if (minSequence == 0)
            {
                Logger.Log(LogLevel.Warn, "{0} action added in to InstallExecuteSequence with dublicated sequence {1}.", action.Name, 0);
                newSequence = 0;
            }
            else
            {
                int prevSequence = GetPreviousPositiveSequence(valueList, minSequence);

                // If no non-negative sequence lies below the following action, the new action
                // takes 0.
                if (prevSequence == -1)
                {
                    newSequence = 0;
                }
                else if (minSequence - prevSequence == 1)
                {
                    newSequence = prevSequence;
                }
                else
                {
                    // For example, min 1000 and a previous sequence of 800 give (int)(200 / 2F) =
                    // 100, so the result is 900.
                    int incremental = (int)((minSequence - prevSequence) / 2F);
                    newSequence = prevSequence + incremental;
                }
            }

            return newSequence;
        }

        private static int? SequenceOfInsertedActionBetween(List<IExecuteSequenceRecord> valueList, ActionBase action)
        {
            // Records without a sequence are ignored here, so a side whose named actions all lack
            // sequences is treated as absent.
            if (!HasAnyItems(valueList, action.ActionsBefore, true) &&
                !HasAnyItems(valueList, action.ActionsAfter, true))
            {
                Logger.Log(LogLevel.Warn, "Can not insert {0} action in to the InstallExecuteSequnce. No preceding and following action.", action.Name);
                return null;
            }

            if (HasAnyItems(valueList, action.ActionsBefore, true) &&
               !HasAnyItems(valueList, action.ActionsAfter, true))
            {
                return SequenceOfInsertedActionAfter(valueList, action);
            }

            if (HasAnyItems(valueList, action.ActionsAfter, true) &&
                !HasAnyItems(valueList, action.ActionsBefore, true))
            {
                return SequenceOfInsertedActionBefore(valueList, action);
            }

            int minSequence = GetMinSequence(valueList, action.ActionsAfter);
            int maxSequence = GetMaxSequence(valueList, action.ActionsBefore);

            // The preceding actions must not run later than the following ones. Otherwise the two
            // constraints cannot both be satisfied.
            if (maxSequence > minSequence)
            {
                Logger.Log(LogLevel.Warn, "Can not insert {0} action in to the InstallExecuteSequnce. Preceding sequence > following action sequence.", action.Name);
                return null;
            }

            int newSequence;

            // When both sides share one sequence, the new action takes that same value.
            if (maxSequence == minSequence)
            {
                newSequence = maxSequence;
            }
            else
            {
                // The gap is measured below the lowest following sequence, from the nearest
                // non-negative sequence under it. For example, max 500, min 1000 and a nearest
                // lower value of 800 give 900.
                int prevSequenceMin = GetPreviousPositiveSequence(valueList, minSequence);

                if (minSequence - prevSequenceMin == 1)
                {
                    newSequence = prevSequenceMin;
                }
                else
                {
                    int incremental = (int)((minSequence - prevSequenceMin) / 2F);
                    newSequence = prevSequenceMin + incremental;
                }
            }

            return newSequence;
        }

        /// <summary>
        /// Callers check HasAnyItems with sequences first, so the filtered set is not empty when
        /// Max runs.
        /// </summary>
        private static int GetMaxSequence(IEnumerable<IExecuteSequenceRecord> valueList, IEnumerable<Identifier> list)
        {
            return valueList.Where(item => list.Contains(item.Action) && item.Sequence.HasValue).Max(item => item.Sequence.Value);
        }

        private static int GetMinSequence(IEnumerable<IExecuteSequenceRecord> valueList, IEnumerable<Identifier> list)
        {
            return valueList.Where(item => list.Contains(item.Action) && item.Sequence.HasValue).Min(item => item.Sequence.Value);
        }

        /// <summary>
        /// Returns the smallest non-negative sequence strictly above the given one, or -1 when no
        /// such sequence exists.
        /// </summary>
        private static int GetNextPositiveSequence(List<IExecuteSequenceRecord> valueList, int sequence)
        {
            if (!valueList.Any(item => item.Sequence.HasValue && item.Sequence.Value > sequence && item.Sequence.Value >= 0))
            {
                return -1;
            }

            return valueList
               .Where(item => item.Sequence.HasValue && item.Sequence.Value > sequence && item.Sequence.Value >= 0)
               .Min(item => item.Sequence.HasValue ? item.Sequence.Value : 0);
        }

        /// <summary>
        /// Returns the largest non-negative sequence strictly below the given one, or -1 when no
        /// such sequence exists.
        /// </summary>
        private static int GetPreviousPositiveSequence(List<IExecuteSequenceRecord> valueList, int sequence)
        {
            if (!valueList.Any(item => item.Sequence.HasValue && item.Sequence.Value < sequence && item.Sequence.Value >= 0))
            {
                return -1;
            }

            return valueList
              .Where(item => item.Sequence.HasValue && item.Sequence.Value < sequence && item.Sequence.Value >= 0)
              .Max(item => item.Sequence.HasValue ? item.Sequence.Value : 0);
        }

        /// <summary>
        /// When isSequenceNotNull is true, only records that have a sequence value count as
        /// matches.
        /// </summary>
        private static bool HasAnyItems(IEnumerable<IExecuteSequenceRecord> valueList, IEnumerable<Identifier> list, bool isSequenceNotNull = false)
        {
            return valueList.Any(item => list.Contains(item.Action) && (!isSequenceNotNull || item.Sequence.HasValue));
        }
    }
}
