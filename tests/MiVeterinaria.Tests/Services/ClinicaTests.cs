/*
 * The clinical services are used as AppServices joins them, with the owner signed in via
 * AppDePrueba.ConDuena. Mascota and Consulta are shared helpers that create a pet with a new
 * client and a consultation for it. The PDF checks generate a file under the test folder with
 * PdfReporter and search the text that AppDePrueba.TextoPdf extracts from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Reports;
using MiVeterinaria.UI;
using Xunit;

namespace MiVeterinaria.Tests.Services
{
    // The clinical jobs of the main window, through the services as AppServices joins them, with
    // the owner signed in.
    public class ClinicaTests
    {
        /// <summary>
        /// Each call creates a new client, so two pets never share an owner unless the same name is
        /// passed.
        /// </summary>
        private static int Mascota(AppServices s, string nombre, string dueno = "Ana López")
        {
            var cliente = s.Clientes.Crear(new Cliente { Nombre = dueno, Telefono = "555", Direccion = "Calle 2" });
            return s.Mascotas.Crear(new Mascota { ClienteId = cliente, Nombre = nombre, Especie = "Perro", Tamano = "mediano" });
        }

        /// <summary>
        /// This needs the seeded "Consulta general" service. First throws InvalidOperationException
        /// if it is missing.
        /// </summary>
        private static int Consulta(AppServices s, int mascota, string motivo) =>
            s.Consultas.Crear(mascota, new[] { s.ServiciosVet.Listar(true).First(x => x.Nombre == "Consulta general").Id }, "Dra. Ruiz", motivo, "", s.Session.UsuarioActual.Id);

        // MascotasForm and HistorialMascotaForm: the pet comes back with its owner, and the history
        // PDF holds its consultation.
        [Fact]
        public void LaMascotaSeLeeConSuDuenoYSuHistorialSaleEnPdf()
        {
            using (var db = new BaseDePrueba())
            {
                var s = AppDePrueba.ConDuena(db);
                var id = Mascota(s, "Firulais");
                Consulta(s, id, "Vómito desde ayer");

                var mascota = s.Mascotas.ObtenerPorId(id);
                Assert.Equal(("Firulais", "Ana López"), (mascota.Nombre, mascota.ClienteNombre));
                var ruta = Path.Combine(db.Carpeta, "historial.pdf");
                // No extra sections are passed. The lab list is empty because this pet has no
                // studies.
                PdfReporter.GenerarExpediente(s.Config.NegocioNombre, "Expediente de " + mascota.Nombre, new[] { "Dueño: " + mascota.ClienteNombre },
                    s.Consultas.ListarPorMascota(id), new PdfReporter.SeccionPdf[0], s.Laboratorio.Listar(id, "", "").Select(e => s.Laboratorio.ObtenerParaInforme(e.Id)).ToList(), ruta);
                var texto = AppDePrueba.TextoPdf(ruta);
                Assert.Contains("Dueño: Ana López", texto);
                Assert.Contains("Vómito desde ayer", texto);
            }
        }

        // CitasForm and CitaEditForm: a saved appointment marked attended shows so in its day.
        [Fact]
        public void UnaCitaAtendidaSeVeAsiEnLaAgendaDelDia()
        {
            using (var db = new BaseDePrueba())
            {
                var s = AppDePrueba.ConDuena(db);
                var mascota = Mascota(s, "Michi");
                // AddHours(10.5) sets 10:30 today. The reason is padded with spaces and is listed
                // trimmed.
                var id = s.Citas.Crear(new Cita { Fecha = DateTime.Today.AddHours(10.5), MascotaId = mascota, Motivo = " Vacuna anual " });
                s.Citas.CambiarEstado(id, "atendida");

                var cita = Assert.Single(s.Citas.ListarDia(DateTime.Today));
                Assert.Equal((id, "Michi", "Vacuna anual", "atendida"), (cita.Id, cita.MascotaNombre, cita.Motivo, cita.Estado));
                // The same appointment must not show up on tomorrow's list.
                Assert.Empty(s.Citas.ListarDia(DateTime.Today.AddDays(1)));
            }
        }

        // RecetaEditForm: a draft is issued (with its PDF) and another is voided with its reason.
        [Fact]
        public void UnaRecetaSeEmiteConSuPdfYOtraSeAnulaConSuMotivo()
        {
            using (var db = new BaseDePrueba())
            {
                var s = AppDePrueba.ConDuena(db);
                var mascota = Mascota(s, "Firulais");
                // Borrador builds a new draft on every call, so the two prescriptions share no
                // medicine objects.
                Receta Borrador() => new Receta
                {
                    MascotaId = mascota, Veterinario = "Dra. Ruiz", Cedula = "123",
                    Medicamentos =
                    {
                        new MedicamentoReceta { Medicamento = "Amoxicilina 250 mg", Dosis = "1 tableta", Via = "oral", Frecuencia = "cada 12 h", Duracion = "7 días" },
                        new MedicamentoReceta { Medicamento = "Meloxicam 1 mg", Dosis = "media tableta", Via = "oral", Frecuencia = "cada 24 h", Duracion = "3 días" }
                    }
                };

                // Guardar returns the new id, and Obtener reads the draft back from storage.
                var borrador = s.Recetas.Obtener(s.Recetas.Guardar(Borrador()));
                Assert.Equal("borrador", borrador.Estado);
                // Saving the loaded draft with true issues it. The test then checks its state and
                // its revision.
                s.Recetas.Guardar(borrador, true);
                var emitida = s.Recetas.ObtenerParaImprimir(borrador.Id);
                Assert.Equal(("emitida", 2), (emitida.Estado, emitida.Medicamentos.Count));
                // Issuing raises the revision number above that of the draft.
                Assert.True(emitida.Revision > borrador.Revision);
                var ruta = Path.Combine(db.Carpeta, emitida.Folio + ".pdf");
                PdfReporter.GenerarReceta(emitida, ruta);
                var texto = AppDePrueba.TextoPdf(ruta);
                Assert.Contains("Amoxicilina 250 mg", texto);
                Assert.Contains("Meloxicam 1 mg", texto);

                var otra = s.Recetas.Obtener(s.Recetas.Guardar(Borrador()));
                // Anular takes the revision the caller read. The reason is padded so that trimming
                // is checked.
                s.Recetas.Anular(otra.Id, otra.Revision, " Dosis equivocada ");
                var anulada = s.Recetas.Obtener(otra.Id);
                Assert.Equal(("anulada", "Dosis equivocada"), (anulada.Estado, anulada.MotivoAnulacion));
                // Voiding raises the revision by exactly one.
                Assert.Equal(otra.Revision + 1, anulada.Revision);
            }
        }

        // EstudioLaboratorioForm and LaboratorioForm: a study with results and a file is stored
        // and read back, and its report PDF holds the results.
        [Fact]
        public void UnEstudioConResultadosYArchivoSeGuardaYSaleEnSuInforme()
        {
            using (var db = new BaseDePrueba())
            {
                var s = AppDePrueba.ConDuena(db);
                var mascota = Mascota(s, "Firulais");
                // A ten-byte payload serves as the attachment content, compared back byte for byte
                // below.
                var png = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0 };
                var id = s.Laboratorio.Guardar(new EstudioLaboratorio
                {
                    MascotaId = mascota, Nombre = "Biometría hemática", Laboratorio = "Lab Central", Estado = "completado",
                    Parametros = { new ResultadoLaboratorio { Parametro = "Hematocrito", Valor = "45", Unidad = "%", Referencia = "37-55" } },
                    Adjuntos = { new AdjuntoLaboratorio { Nombre = "frotis.png", Contenido = png } }
                });

                var estudio = s.Laboratorio.Obtener(id);
                Assert.Equal(("Biometría hemática", "Firulais", "completado"), (estudio.Nombre, estudio.MascotaNombre, estudio.Estado));
                var parametro = Assert.Single(estudio.Parametros);
                Assert.Equal(("Hematocrito", "45", "%"), (parametro.Parametro, parametro.Valor, parametro.Unidad));
                var adjunto = Assert.Single(estudio.Adjuntos);
                Assert.Equal("frotis.png", adjunto.Nombre);
                // Assert.Equal on byte arrays compares contents, so the attachment must come back
                // unchanged.
                Assert.Equal(png, adjunto.Contenido);
                var ruta = Path.Combine(db.Carpeta, estudio.Folio + ".pdf");
                PdfReporter.GenerarLaboratorio(s.Config.NegocioNombre, estudio, ruta);
                var texto = AppDePrueba.TextoPdf(ruta);
                Assert.Contains("Hematocrito", texto);
                Assert.Contains("frotis.png", texto);
            }
        }

        // VeterinariosForm and ServiciosVetForm: a doctor is deactivated, and a new price per size
        // is what the next consultation charges.
        [Fact]
        public void UnDoctorSeDaDeBajaYUnPrecioNuevoLlegaALaConsulta()
        {
            using (var db = new BaseDePrueba())
            {
                var s = AppDePrueba.ConDuena(db);
                // The name is padded with spaces and is listed trimmed.
                var doctor = s.Veterinarios.Crear(new Veterinario { Nombre = " Dr. Pérez ", Cedula = "456" });
                Assert.Contains(s.Veterinarios.Listar(true), v => v.Id == doctor && v.Nombre == "Dr. Pérez");
                s.Veterinarios.Eliminar(doctor);
                // After Eliminar, the doctor drops out of Listar(true) but stays in Listar(false)
                // with Activo false.
                Assert.DoesNotContain(s.Veterinarios.Listar(true), v => v.Id == doctor);
                Assert.False(s.Veterinarios.Listar(false).Single(v => v.Id == doctor).Activo);

                var servicio = s.ServiciosVet.Listar(true).First(x => x.Nombre == "Consulta general");
                // Only the medium price is changed, because the Mascota helper always creates a
                // "mediano" pet.
                servicio.PrecioMediano = 420m;
                s.ServiciosVet.Actualizar(servicio);
                var consulta = s.Consultas.ObtenerPorId(Consulta(s, Mascota(s, "Firulais"), "Revisión"));
                // The new consultation has a single detail at 420, and its total is that same 420.
                Assert.Equal((420m, 420m), (Assert.Single(consulta.Detalles).Precio, consulta.Total));
            }
        }
    }
}
