/*
 * Records a database command's outcome: the affected row count or the error.
 */
using System;

namespace Oblatix.ManicTime.Server.Database.Logging
{
    public interface IDatabaseCommandLogContext : IDisposable
    {
        void SetRowsAffected(int rowsAffected);

        void SetError(Exception error);
    }
}
