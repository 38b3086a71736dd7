using System;

namespace Oblatix.ManicTime.Server.Database.Logging
{
    /// <summary>One database command in the command log; disposing it logs its end.</summary>
    public interface IDatabaseCommandLogContext : IDisposable
    {
        void SetRowsAffected(int rowsAffected);

        void SetError(Exception error);
    }
}
