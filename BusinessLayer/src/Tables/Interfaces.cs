/*
 * Internal contracts for MSI tables and records: key factories, filling, and writing a record or
 * table into an open MSI database handle, which returns an MSIERROR.
 */
using DataLayer;
using VALVINEX.Common.MsiDllWrapper;
using System;

namespace BusinessLayer.Tables {
    /// <summary>
    /// Inherits IFactory of the Pair, so a composite factory also offers CreateKey from a single
    /// string.
    /// </summary>
    internal interface ICompositeFactory<TFirst, TSecond> : IFactory<Utils.Pair<TFirst, TSecond>>
    {
        Utils.Pair<TFirst, TSecond> CreateKey(TFirst first, TSecond second);
    }

    interface IFactory<TResult>
    {
        TResult CreateKey(String key);
    }

    interface IFillable {
        void Fill();
    }

    interface IRecord {
        RecordAction PersistAction { set; get; }

        bool IsCorrectConvert(int codePage);

        MSIERROR WriteToMSIDB(IntPtr hDatabase);

        void MarkRecordAsChanged();
    }

    interface ITable {
        string TableName { get; }

        MSIERROR WriteToMSIDB(IntPtr hDatabase);

        void Dispose();
    }
}
