/*
 * Declares IDb's connection lifecycle members for back ends to implement; Dispose only calls
 * Close, so a using block closes the database.
 */
using System;
using System.Data;

namespace ValtaVex
{
    public abstract partial class IDb : IDisposable
    {
        public abstract bool Open();
        public abstract bool IsOpen();
        public abstract void Close();
        public abstract IDbConnection getConnection();
        public abstract void update();
        public abstract bool isTableExists(string tableName);

        public void Dispose()
        {
            Close();
        }
    }
}
