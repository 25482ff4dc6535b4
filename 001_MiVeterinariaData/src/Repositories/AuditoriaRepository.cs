/*
 * Stores and lists audit entries in the auditoria table through Dapper, opening a separate
 * connection from the base class for each call and disposing it when the method ends.
 */
using System;
using System.Collections.Generic;
using Dapper;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Data.Repositories
{
    public class AuditoriaRepository : RepositoryBase, IAuditoriaRepository
    {
        public AuditoriaRepository(IDbConnectionFactory factory) : base(factory)
        { }

        public void Registrar(Auditoria a)
        {
            using var cn = Open();
            // An unset Fecha (the DateTime default) is replaced with the local current time at
            // insert.
            cn.Execute(@"INSERT INTO auditoria (usuario_id, accion, entidad, entidad_id, detalle, fecha)
                         VALUES (@UsuarioId, @Accion, @Entidad, @EntidadId, @Detalle, @Fecha)",
                new
                {
                    a.UsuarioId, a.Accion, a.Entidad, a.EntidadId, a.Detalle,
                    Fecha = a.Fecha == default ? DateTime.Now : a.Fecha
                });
        }

        public List<Auditoria> Listar(int limite)
        {
            using var cn = Open();
            // The LEFT JOIN keeps entries whose user row is missing, leaving UsuarioNombre null.
            // Entries come newest first by id, capped at limite rows.
            return cn.Query<Auditoria>(
                @"SELECT a.id, a.usuario_id, a.accion, a.entidad, a.entidad_id,
                         a.detalle, a.fecha, u.nombre AS UsuarioNombre
                  FROM auditoria a LEFT JOIN usuarios u ON u.id = a.usuario_id
                  ORDER BY a.id DESC LIMIT @limite",
                new { limite }).AsList();
        }
    }
}
