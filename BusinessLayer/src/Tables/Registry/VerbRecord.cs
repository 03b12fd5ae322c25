/*
 * Holds one row of the MSI Verb table and writes it through an open database handle. The
 * constructor rejects null key parts and wraps Command and Argument as Formatted. WriteToMSIDB
 * maps the properties to columns and passes PersistAction only when the package is a transform.
 */
using System;
using BusinessLayer.Common;
using BusinessLayer.Common.Events;
using BusinessLayer.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Registry
{
    class VerbRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier VerbId { get; set; }
        [NotNullable]
        public string Extension_ { get; set; }
        [NotNullable]
        public string Verb { get; set; }
        public string Sequence { get; set; }
        public Formatted Command { get; set; }
        public Formatted Argument { get; set; }
        public string ProgId { get; set; }

        public VerbRecord(Identifier verbId, string extension, string verb, string sequence, string command, string argument, string progId)
        {
            if (verbId == null) throw new ArgumentNullException("verbId");
            if (extension == null) throw new ArgumentNullException("extension");
            if (verb == null) throw new ArgumentNullException("verb");

            VerbId = verbId;
            Extension_ = extension;
            Verb = verb;
            Sequence = sequence;
            Command = new Formatted(command);
            Argument = new Formatted(argument);
            ProgId = progId;
        }

        /// <summary>
        /// Joins Extension_, Verb, Command and Argument with no separator; Sequence and ProgId are
        /// not part of the string.
        /// </summary>
        public override string GetString()
        {
            return Extension_ + Verb + Command + Argument;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Extension_ and Verb form the row key. VerbId and ProgId are not written, and a null
            // Command or Argument is written as an empty string.
            SqlConstructor[] constructor = new SqlConstructor[]
			{
				new SqlConstructor {Field = "Extension_", IsKey=true, Type="Str", Value=Extension_},
				new SqlConstructor {Field = "Verb", IsKey=true, Type="Str", Value=Verb},
				new SqlConstructor {Field = "Sequence", IsKey = false, Type="Str", Value=Sequence},
				new SqlConstructor {Field = "Command", IsKey = false, Type="Str", Value=(Command!=null)?Command.ToString():string.Empty},
				new SqlConstructor {Field = "Argument", IsKey=false, Type="Str", Value=(Argument!=null)?Argument.ToString():string.Empty}
			};

            // For an Mst package SetData also receives PersistAction; other package types use the
            // overload without it.
            return (DB.PackageType == PackageType.Mst) ?
                DataHelper.SetData(hDatabase, "Verb", constructor, PersistAction) :
                DataHelper.SetData(hDatabase, "Verb", constructor);
        }
    }
}
