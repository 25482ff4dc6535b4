/*
 * Single-method contract that supplies database connections to its callers.
 */
using System.Data;

namespace MiVeterinaria.Core.Interfaces
{
    public interface IDbConnectionFactory
    {
        IDbConnection CreateOpenConnection();
    }
}
