/*
 * Enforces permissions and field limits on veterinary prescriptions before the repository stores,
 * lists or annuls them. Exigir reloads the session user on every call and requires the account to
 * be active, to have the same password hash as the session copy, and to hold the named permission,
 * so a password change or a removed permission locks out an open session. Saving trims every text
 * field and caps its length. Emitting adds completeness rules that drafts skip, and only emitted
 * prescriptions can be printed.
 */
using System;
using System.Collections.Generic;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Data.Repositories;

namespace MiVeterinaria.Services
{
    public sealed class RecetaService
    {
        private readonly RecetaRepository repo;
        private readonly UsuarioRepository usuarios;
        private readonly AppSession session;
        public RecetaService(RecetaRepository repo, UsuarioRepository usuarios, AppSession session) { this.repo=repo; this.usuarios=usuarios; this.session=session; }
        /// <summary>
        /// Returns the stored user's id. recetas.ver gets the message about consulting; any other
        /// permission gets the one about managing.
        /// </summary>
        private int Exigir(string permiso){var local=session.UsuarioActual;var u=local==null?null:usuarios.ObtenerPorId(local.Id);if(u==null||!u.Activo||u.PasswordHash!=local.PasswordHash||!usuarios.ObtenerPermisos(u.Id).Contains(permiso))throw new InvalidOperationException("Tu usuario no tiene permiso vigente para "+(permiso=="recetas.ver"?"consultar recetas.":"gestionar recetas."));return u.Id;}
        public List<Receta> Listar(int? mascotaId=null,string buscar="",string estado=""){Exigir("recetas.ver");return repo.Listar(mascotaId,(buscar??"").Trim(),estado??"");}
        public Receta Obtener(int id){Exigir("recetas.ver");return repo.Obtener(id);}
        public Receta ObtenerParaImprimir(int id)
        {
            var r = Obtener(id);
            if (r == null) throw new InvalidOperationException("La receta ya no existe.");
            // A missing FechaEmision marks a draft, which Obtener still returns but which cannot
            // be printed.
            if (!r.FechaEmision.HasValue)
                throw new InvalidOperationException("Emite la receta antes de imprimir. El borrador aún no es una receta emitida.");
            return r;
        }
        public int Guardar(Receta r,bool emitir=false)
        {
            // Saving needs both gestionar and ver, and the id from the first check is passed to
            // the repository as the acting user.
            int uid=Exigir("recetas.gestionar");Exigir("recetas.ver");
            if(r==null)throw new ArgumentNullException("r");
            r.Veterinario=Texto(r.Veterinario,"veterinario",200);r.Cedula=Texto(r.Cedula,"cédula",100);r.Indicaciones=Texto(r.Indicaciones,"indicaciones",30000);
            // A null list and a list over 100 entries share one message. An empty list is allowed
            // for drafts and rejected only when emitting.
            if(r.Medicamentos==null||r.Medicamentos.Count>100)throw new ArgumentException("La receta admite hasta 100 medicamentos.");
            foreach(var m in r.Medicamentos)
            {
                if(m==null)throw new ArgumentException("Hay un renglón de medicamento vacío.");
                m.Medicamento=Texto(m.Medicamento,"medicamento",500);m.Dosis=Texto(m.Dosis,"dosis",1000);m.Via=Texto(m.Via,"vía",200);m.Frecuencia=Texto(m.Frecuencia,"frecuencia",500);m.Duracion=Texto(m.Duracion,"duración",500);
                if(m.Medicamento.Length==0)throw new ArgumentException("Escribe el nombre de cada medicamento o elimina el renglón vacío.");
                // The name check applies even to drafts; dose, frequency and duration become
                // required only when emitting.
                if(emitir&&(m.Dosis.Length==0||m.Frecuencia.Length==0||m.Duracion.Length==0))throw new ArgumentException("Antes de emitir, completa dosis, frecuencia y duración de cada medicamento.");
            }
            if(emitir&&(r.Medicamentos.Count==0||r.Veterinario.Length==0))throw new ArgumentException("Para emitir, registra el veterinario responsable y al menos un medicamento.");
            return repo.Guardar(r,uid,emitir);
        }
        /// <summary>
        /// The motivo is trimmed and capped at 2000 characters before the empty check, so
        /// whitespace alone counts as missing. The caller's revision is passed to the repository
        /// with it.
        /// </summary>
        public void Anular(int id,int revision,string motivo){int uid=Exigir("recetas.gestionar");Exigir("recetas.ver");motivo=Texto(motivo,"motivo de anulación",2000);if(motivo.Length==0)throw new ArgumentException("Escribe el motivo para anular la receta.");repo.Anular(id,revision,motivo,uid);}
        /// <summary>
        /// Null becomes empty and the text is trimmed before measuring, so surrounding spaces don't
        /// count toward max.
        /// </summary>
        private static string Texto(string value,string nombre,int max){value=(value??"").Trim();if(value.Length>max)throw new ArgumentException("El campo "+nombre+" admite hasta "+max+" caracteres.");return value;}
    }
}
