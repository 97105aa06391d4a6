/*
 * Defines an application exception that carries only a message, and event arguments that carry one
 * DTLogRecord.
 */
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Ionic.Zip;


namespace WZStats_freecode
{
    public class DataTableTransactionException : ApplicationException
    {
        public DataTableTransactionException(string msg) : base(msg) { }
    }

    public class TransactionEventArgs : System.EventArgs
    {
        protected DTLogRecord record;
        /// <summary>
        /// Read-only, and set once by the constructor.
        /// </summary>
        public DTLogRecord Record { get { return record; } }

        public TransactionEventArgs(DTLogRecord record)
        {
            this.record = record;
        }
    }
}
