/*
 * Base for table records: it holds how each record is to be persisted and checks whether the
 * record's string form fits a code page, while subclasses supply the string and the database
 * write.
 */
using BusinessLayer.Common.Utils;
using DataLayer;
using VALVINEX.Common.MsiDllWrapper;
using System;

namespace BusinessLayer.Tables
{
  public abstract class RecordBase : IRecord
  {
    public virtual RecordAction PersistAction { get; set; }

    public virtual bool IsCorrectConvert(int codePage)
    {
      return CodePageChecker.FitCodePage(this.GetString(), codePage);
    }

    public void MarkRecordAsChanged()
    {
      // Only a record still marked Transform is promoted to Modified, so a record already marked
      // with any other action keeps it.
      if (this.PersistAction != RecordAction.Transform)
        return;
      this.PersistAction = RecordAction.Modified;
    }

    public abstract string GetString();

    public abstract MSIERROR WriteToMSIDB(IntPtr hDatabase);
  }
}
