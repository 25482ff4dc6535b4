/*
 * Base for repositories: keeps a connection factory and opens a new connection on each Open call.
 */
using System.Data;
using MiVeterinaria.Core.Interfaces;

namespace MiVeterinaria.Data.Repositories;

public abstract class RepositoryBase
{
    protected readonly IDbConnectionFactory Factory;
    protected RepositoryBase(IDbConnectionFactory factory) => Factory = factory;
    protected IDbConnection Open() => Factory.CreateOpenConnection();
}
