/*
 * Checks that the pending-vaccine list joins the pet and owner names and keeps only the latest
 * dose of a vaccine, so an overdue dose that was later renewed no longer shows as pending.
 */
using System;
using System.Linq;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;
using Xunit;

namespace MiVeterinaria.Tests.Data
{
    public class VacunaRepositoryTests
    {
        [Fact]
        public void LasPendientesTraenMascotaYDuenoYOlvidanLaDosisYaRenovada()
        {
            using (var db = new BaseDePrueba())
            {
                int cliente = new ClienteRepository(db.Factory).Crear(new Cliente { Nombre = "Ana López", Activo = true });
                int mascota = new MascotaRepository(db.Factory).Crear(new Mascota { ClienteId = cliente, Nombre = "Firulais", Especie = "perro", Activo = true });
                var repo = new VacunaRepository(db.Factory);
                var hoy = DateTime.Today;
                // This older dose is overdue by itself (its next dose was five days ago); it must
                // disappear only because the next row applies the same vaccine later.
                repo.Crear(new Vacuna { MascotaId = mascota, Tipo = "vacuna", Nombre = "Rabia", FechaAplicacion = hoy.AddYears(-1), ProximaDosis = hoy.AddDays(-5) });
                repo.Crear(new Vacuna { MascotaId = mascota, Tipo = "vacuna", Nombre = "Rabia", FechaAplicacion = hoy, ProximaDosis = hoy.AddYears(1) });

                // Single fails on zero or on two rows, so it checks both that a pending dose
                // exists and that the renewed one is gone.
                var pendiente = repo.ListarPendientes().Single();

                Assert.Equal("Firulais", pendiente.MascotaNombre);
                Assert.Equal("Ana López", pendiente.ClienteNombre);
                Assert.Equal(hoy.AddYears(1), pendiente.ProximaDosis);
                // The kept dose is due one year from today, so it is not marked overdue.
                Assert.False(pendiente.Vencida);
            }
        }
    }
}
