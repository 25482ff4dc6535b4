/*
 * Builds a branch's report emails from the local database and sends them. Tick drives it: it first
 * checks that this machine is the registered sender with a matching identity and that
 * EnsureCloudPrimary agrees. Queue then writes newly due reports into informes_envios and advances
 * the last_day, last_week and last_cut markers. Send then posts each pending row signed by the
 * identity, marking it accepted or recording the error. Register must run first, since it creates
 * the identity, registers it and writes the sender fields Tick checks. RetireForCloudTransfer
 * clears them again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Dapper;
using Kodomo.Access.Reports;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;

namespace MiVeterinaria.Services
{
    /// <summary>
    /// The branch's report emails: choices in informes_config, queue and history in informes_envios.
    /// Only the branch's primary (data folder on this machine, its own signing identity, and
    /// EnsureCloudPrimary) queues and sends them. Each report is queued once per kind and period
    /// (the row id) and sent as a SignedRequest until the service accepts it.
    /// </summary>
    public sealed class EmailReportService
    {
        /// <summary>
        /// Aliases the snake_case columns to EmailReportSettings property names so Dapper can map
        /// the row by name.
        /// </summary>
        const string Columns = "enabled AS Enabled, client_id AS ClientId, branch_id AS BranchId, database_id AS DatabaseId, business AS Business, branch AS Branch, email AS Email, primary_machine AS PrimaryMachine, weekly AS Weekly, cuts AS Cuts, daily AS Daily, alerts AS Alerts, hour AS Hour, last_day AS LastDay, last_cut AS LastCut, last_week AS LastWeek";
        readonly IDbConnectionFactory factory; readonly IReportIdentity identity; readonly EmailReportClient client;
        readonly string machine; readonly bool sharedData;
        /// <summary>
        /// 0 or 1. Tick sets it with Interlocked.Exchange and a second Tick that sees 1 returns.
        /// The finally block resets it even when Queue or Send throws.
        /// </summary>
        int running;

        /// <param name="sharedData">The data folder is on another machine (a caja), which never sends reports.</param>
        public EmailReportService(IDbConnectionFactory factory, IReportIdentity identity, EmailReportClient client, AppSession session, string machineCode, bool sharedData)
        {
            this.factory = factory; this.identity = identity; this.client = client; machine = machineCode; this.sharedData = sharedData;
        }

        /// <summary>True while this machine is the branch's primary in the cloud account.</summary>
        public Func<bool> EnsureCloudPrimary { get; set; }
        /// <summary>
        /// When left null, RetireForCloudTransfer falls back to identity.Retire.
        /// </summary>
        public Action RetireIdentity { get; set; }
        /// <summary>Runs once the reports service accepted this machine's identity (Register).</summary>
        public Action AfterVerified { get; set; }

        /// <summary>
        /// Reads the single row with id 1. When that row is missing it returns a new
        /// EmailReportSettings, so callers never get null.
        /// </summary>
        public EmailReportSettings Settings()
        {
            using (var cn = factory.CreateOpenConnection())
                return cn.QueryFirstOrDefault<EmailReportSettings>("SELECT " + Columns + " FROM informes_config WHERE id = 1") ?? new EmailReportSettings();
        }

        /// <summary>Saves the choices (on/off, which reports, hour); the sender stays as Register left it.</summary>
        public void Save(EmailReportSettings s)
        {
            // Queue compares this value with now.Hour, so only 0 to 23 can ever be reached.
            if (s.Hour < 0 || s.Hour > 23) throw new ArgumentException("Elige una hora de envío de 0 a 23.");
            // INSERT OR IGNORE creates row 1 when it is missing, so the UPDATE always has a row to
            // change. The sender columns are left alone.
            using (var cn = factory.CreateOpenConnection())
                cn.Execute(@"INSERT OR IGNORE INTO informes_config (id) VALUES (1);
                    UPDATE informes_config SET enabled = @Enabled, weekly = @Weekly, cuts = @Cuts, daily = @Daily, alerts = @Alerts, hour = @Hour WHERE id = 1", s);
        }

        /// <summary>
        /// Makes this machine the branch's sender: registers its public key with the reports service
        /// for the verified owner's email and turns the reports on. Cuts made before now are not sent.
        /// </summary>
        public void Register(EmailReportSetupDraft draft)
        {
            if (sharedData) throw new InvalidOperationException("Configura los informes desde la computadora principal, la que guarda los datos.");
            // The identity is created before signing, because the registration carries its modulus
            // and exponent and is signed by it.
            identity.Create();
            string business;
            using (var cn = factory.CreateOpenConnection())
                business = cn.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave = @k", new { k = ConfigKeys.NegocioNombre }) ?? "Mi Veterinaria";
            // If this throws, nothing below runs, so informes_config keeps its previous sender and
            // AfterVerified is not called.
            client.Send("registro", identity.Sign("registro", new EmailReportRegistration { Modulus = identity.Modulus, Exponent = identity.Exponent, Email = draft.Email, Business = business, Branch = draft.Branch, Machine = machine }));
            // last_cut becomes the highest existing cut id, or 0 with none. Queue only picks cuts
            // with a larger id, so older cuts are skipped.
            using (var cn = factory.CreateOpenConnection())
                cn.Execute(@"INSERT OR IGNORE INTO informes_config (id) VALUES (1);
                    UPDATE informes_config SET enabled = 1, client_id = @clientId, email = @Email, business = @business, branch = @Branch, primary_machine = @machine,
                        last_cut = (SELECT IFNULL(MAX(id), 0) FROM cortes_caja) WHERE id = 1",
                    new { clientId = identity.ClientId, draft.Email, business, draft.Branch, machine });
            AfterVerified?.Invoke();
        }

        /// <summary>The ClientId of this machine's identity while it is the branch's registered sender; otherwise null.</summary>
        public string CloudProof()
        {
            if (sharedData || !identity.Exists) return null;
            var s = Settings();
            // Both must match. Once another machine registers, primary_machine or client_id
            // differs and this returns null.
            return s.ClientId == identity.ClientId && s.PrimaryMachine == machine ? s.ClientId : null;
        }

        /// <summary>Another machine became the branch's primary: this one forgets its identity and cancels what it had not sent.</summary>
        public void RetireForCloudTransfer()
        {
            (RetireIdentity ?? identity.Retire)();
            // Only pending rows are cancelled, and their content is cleared. Accepted rows keep
            // their history. Clearing client_id and primary_machine makes every later Tick return
            // early.
            using (var cn = factory.CreateOpenConnection())
                cn.Execute(@"UPDATE informes_envios SET estado = 'cancelado', contenido = '', error = 'Otra computadora es ahora la principal de la sucursal' WHERE estado = 'pendiente';
                    UPDATE informes_config SET enabled = 0, client_id = NULL, primary_machine = NULL WHERE id = 1");
        }

        /// <summary>Queues the reports due at <paramref name="now"/> and sends the pending ones. Overlapping calls return at once.</summary>
        public void Tick(DateTime now)
        {
            // A machine with shared data returns before touching the guard, so running stays 0
            // there.
            if (sharedData || Interlocked.Exchange(ref running, 1) == 1) return;
            try
            {
                var s = Settings();
                // The local checks run before EnsureCloudPrimary. A null delegate means nothing is
                // queued or sent.
                if (!s.Enabled || string.IsNullOrEmpty(s.ClientId) || s.PrimaryMachine != machine || !identity.Exists || identity.ClientId != s.ClientId) return;
                if (EnsureCloudPrimary == null || !EnsureCloudPrimary()) return;
                // Queue runs before Send, so reports that fall due on this tick go out on the same
                // tick.
                Queue(s, now);
                Send(s);
            }
            finally { Interlocked.Exchange(ref running, 0); }
        }

        // Daily: the previous day, after the chosen hour. Weekly: the previous Monday-Sunday, after the
        // hour. Cuts: each one since the last sent. Alerts: low stock, once per day after the hour.
        void Queue(EmailReportSettings s, DateTime now)
        {
            var reports = new List<EmailReportMessage>();
            // ((int)DayOfWeek + 6) % 7 counts days since Monday, because Sunday is 0. On a
            // Wednesday that is (3+6)%7 = 2, so lastMonday is 9 days back: the Monday of the
            // previous week. On a Monday it is exactly 7 days back.
            DateTime today = now.Date, yesterday = today.AddDays(-1), lastMonday = today.AddDays(-7 - ((int)today.DayOfWeek + 6) % 7);
            // With hour 8, a tick at 07:59 sets this false and 08:00 sets it true. Cuts ignore it.
            bool afterHour = now.Hour >= s.Hour;
            string money;
            using (var cn = factory.CreateOpenConnection())
            {
                money = cn.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave = @k", new { k = ConfigKeys.Moneda }) ?? "$";
                // Cuts are queued as soon as they exist, one report per cut, with the cut id as
                // its period.
                if (s.Cuts)
                    foreach (var c in cn.Query<CorteCaja>(@"SELECT cc.id AS Id, cc.fecha AS Fecha, cc.total_ventas AS TotalVentas, cc.total_efectivo AS TotalEfectivo,
                            cc.total_tarjeta AS TotalTarjeta, cc.total_transferencia AS TotalTransferencia, cc.efectivo_esperado AS EfectivoEsperado,
                            cc.efectivo_real AS EfectivoReal, cc.diferencia AS Diferencia, u.nombre AS UsuarioNombre
                        FROM cortes_caja cc LEFT JOIN usuarios u ON u.id = cc.usuario_id WHERE cc.id > @LastCut ORDER BY cc.id", s))
                        reports.Add(Report("corte", c.Id.ToString(CultureInfo.InvariantCulture),
                            "Corte de caja #" + c.Id + " · " + c.Fecha.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) + "\nCajero: " + c.UsuarioNombre +
                            "\nVentas: " + Money(money, c.TotalVentas) + "\nEfectivo: " + Money(money, c.TotalEfectivo) + "\nTarjeta: " + Money(money, c.TotalTarjeta) +
                            "\nTransferencia: " + Money(money, c.TotalTransferencia) + "\nEfectivo esperado: " + Money(money, c.EfectivoEsperado) +
                            "\nEfectivo contado: " + Money(money, c.EfectivoReal) + "\nDiferencia: " + Money(money, c.Diferencia)));
                if (s.Alerts && afterHour)
                {
                    // The CAST to REAL compares the stored values as numbers. Products with a
                    // minimum of 0 are never listed.
                    var low = cn.Query<Producto>(@"SELECT nombre AS Nombre, existencia AS Existencia, stock_minimo AS StockMinimo FROM productos
                        WHERE activo = 1 AND CAST(stock_minimo AS REAL) > 0 AND CAST(existencia AS REAL) <= CAST(stock_minimo AS REAL) ORDER BY nombre").AsList();
                    // The period is today, so the id "alertas-" plus today's day lets INSERT OR
                    // IGNORE keep one alert row per day, even though this query runs on every tick
                    // after the hour.
                    if (low.Count > 0)
                        reports.Add(Report("alertas", Day(today), "Productos con existencia baja al " + today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + ":\n" +
                            string.Join("\n", low.Select(p => "- " + p.Nombre + ": " + p.Existencia.ToString("0.##", CultureInfo.InvariantCulture) + " (mínimo " + p.StockMinimo.ToString("0.##", CultureInfo.InvariantCulture) + ")"))));
                }
            }
            var ventas = new VentaRepository(factory);
            // LastDay stops the same day from being requeued. The range runs from yesterday's
            // midnight to one tick before today.
            if (s.Daily && afterHour && s.LastDay != Day(yesterday))
                reports.Add(Report("diario", Day(yesterday), Sales("Ventas del " + yesterday.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), ventas.GenerarReporte(yesterday, today.AddTicks(-1), 5), money)));
            // The week covers lastMonday through the following Sunday's last tick, 7 days minus
            // one tick.
            if (s.Weekly && afterHour && s.LastWeek != Day(lastMonday))
                reports.Add(Report("semanal", Day(lastMonday), Sales("Ventas de la semana del " + lastMonday.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " al " + lastMonday.AddDays(6).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    ventas.GenerarReporte(lastMonday, lastMonday.AddDays(7).AddTicks(-1), 10), money)));
            // When nothing is due, neither the table nor the markers change.
            if (reports.Count == 0) return;
            using (var cn = factory.CreateOpenConnection())
            using (var tx = cn.BeginTransaction())
            {
                // A report already queued keeps its first content, because the duplicate id is
                // ignored.
                foreach (var r in reports)
                    cn.Execute("INSERT OR IGNORE INTO informes_envios (id, tipo, periodo, estado, intentos, contenido) VALUES (@Id, @Kind, @Period, 'pendiente', 0, @Body)", r, tx);
                // IFNULL keeps a marker unchanged when that kind was not queued. When there are no
                // cuts, Max over the empty nullable sequence gives null, the IFNULL turns it into
                // 0, and MAX(last_cut, 0) keeps last_cut. MAX never moves last_cut backwards.
                cn.Execute(@"UPDATE informes_config SET last_day = IFNULL(@day, last_day), last_week = IFNULL(@week, last_week),
                        last_cut = MAX(last_cut, IFNULL(@cut, 0)) WHERE id = 1",
                    new
                    {
                        day = reports.Where(r => r.Kind == "diario").Select(r => r.Period).FirstOrDefault(),
                        week = reports.Where(r => r.Kind == "semanal").Select(r => r.Period).FirstOrDefault(),
                        cut = reports.Where(r => r.Kind == "corte").Select(r => (int?)int.Parse(r.Period, CultureInfo.InvariantCulture)).Max()
                    }, tx);
                // The rows and the markers commit together, so a marker is never advanced without
                // its rows.
                tx.Commit();
            }
        }

        void Send(EmailReportSettings s)
        {
            List<EmailReportMessage> pending;
            // rowid order sends reports in the order they were queued.
            using (var cn = factory.CreateOpenConnection())
                pending = cn.Query<EmailReportMessage>("SELECT id AS Id, tipo AS Kind, periodo AS Period, contenido AS Body FROM informes_envios WHERE estado = 'pendiente' ORDER BY rowid").AsList();
            foreach (var r in pending)
            {
                // The subject is built at send time from the current settings and is not stored.
                // With Business "A", Branch "B" and cut 12 it reads "A · B: corte de caja #12".
                r.Subject = s.Business + " · " + s.Branch + ": " + (r.Kind == "corte" ? "corte de caja #" : r.Kind == "diario" ? "ventas del " : r.Kind == "semanal" ? "ventas de la semana del " : "existencias bajas al ") + r.Period;
                string error = null;
                // A failure on one report is recorded and the loop moves on to the next.
                // Exceptions of other types leave Send and Tick.
                try { client.Send("envios", identity.Sign("envio", r)); }
                catch (HttpRequestException) { error = "Sin conexión con el servicio de informes; se reintentará."; }
                catch (OperationCanceledException) { error = "El servicio de informes no respondió a tiempo; se reintentará."; }
                catch (InvalidOperationException e) { error = e.Message; }
                // On error the row stays pendiente and is retried next Tick, with intentos
                // counting attempts. The estado check leaves a row alone if RetireForCloudTransfer
                // cancelled it meanwhile.
                using (var cn = factory.CreateOpenConnection())
                    cn.Execute("UPDATE informes_envios SET estado = CASE WHEN @error IS NULL THEN 'aceptado' ELSE estado END, intentos = intentos + 1, error = @error WHERE id = @Id AND estado = 'pendiente'", new { r.Id, error });
            }
        }

        /// <summary>
        /// The id joins kind and period, so each kind and period maps to one row.
        /// </summary>
        static EmailReportMessage Report(string kind, string period, string body) => new EmailReportMessage { Id = kind + "-" + period, Kind = kind, Period = period, Body = body };

        static string Sales(string title, ReporteVentas r, string money)
        {
            var b = new StringBuilder(title).Append("\nVentas: ").Append(r.NumeroVentas)
                .Append("\nTotal vendido: ").Append(Money(money, r.TotalVendido)).Append("\nEfectivo: ").Append(Money(money, r.TotalEfectivo))
                .Append("\nTarjeta: ").Append(Money(money, r.TotalTarjeta)).Append("\nTransferencia: ").Append(Money(money, r.TotalTransferencia))
                .Append("\nDescuentos: ").Append(Money(money, r.TotalDescuentos)).Append("\nUtilidad estimada: ").Append(Money(money, r.UtilidadEstimada));
            // The header appears only when there are best sellers to list under it.
            if (r.MasVendidos.Count > 0) b.Append("\nMás vendidos:");
            foreach (var p in r.MasVendidos) b.Append("\n- ").Append(p.Nombre).Append(": ").Append(p.CantidadVendida.ToString("0.##", CultureInfo.InvariantCulture)).Append(", ").Append(Money(money, p.ImporteTotal));
            return b.ToString();
        }

        /// <summary>
        /// N2 with the invariant culture always gives two decimals and comma grouping: "$" and
        /// 1234.5 give "$1,234.50".
        /// </summary>
        static string Money(string symbol, decimal amount) => symbol + amount.ToString("N2", CultureInfo.InvariantCulture);
        /// <summary>
        /// This format serves as the report period and is compared with the LastDay and LastWeek
        /// markers, so both must keep the same format.
        /// </summary>
        static string Day(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
