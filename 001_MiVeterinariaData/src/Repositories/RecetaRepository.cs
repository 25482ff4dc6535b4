/*
 * Stores veterinary prescriptions and their ordered medication lines through Dapper. Guardar
 * validates and saves in one transaction: it copies patient, owner and business details into the
 * row, inserts a bare row when new, updates it under a revision check, rewrites the lines and
 * writes an audit entry. Guardar and Anular both use the revision column for optimistic
 * concurrency, so callers pass the revision they last read.
 */
using Dapper;
using MiVeterinaria.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiVeterinaria.Data.Repositories;

public sealed class RecetaRepository : RepositoryBase
{
    /// <summary>
    /// LEFT JOIN keeps prescriptions without a consultation, whose ConsultaFolio comes back null;
    /// the trailing space lets a WHERE clause be appended directly.
    /// </summary>
    private const string Select="SELECT r.*, q.folio AS ConsultaFolio FROM recetas r LEFT JOIN consultas q ON q.id=r.consulta_id ";
    public RecetaRepository(MiVeterinaria.Core.Interfaces.IDbConnectionFactory factory):base(factory){}
    /// <summary>
    /// An empty estado or buscar disables that filter, and a null mascotaId lists every pet. The
    /// search also matches the printed folio: id 42 becomes REC-000042, so searching 42 finds it.
    /// The 1000-row cap applies only when no pet is given.
    /// </summary>
    public List<Receta> Listar(int? mascotaId,string buscar,string estado){using var c=Open();return c.Query<Receta>(Select+"WHERE (@mascotaId IS NULL OR r.mascota_id=@mascotaId) AND (@estado='' OR r.estado=@estado) AND (@buscar='' OR r.paciente_nombre LIKE @patron OR r.propietario_nombre LIKE @patron OR ('REC-'||printf('%06d',r.id)) LIKE @patron) ORDER BY r.id DESC"+(mascotaId.HasValue?"":" LIMIT 1000"),new{mascotaId,buscar,estado,patron="%"+buscar+"%"}).AsList();}
    /// <summary>
    /// An unknown id returns null without querying lines.
    /// </summary>
    public Receta? Obtener(int id){using var c=Open();var r=c.QuerySingleOrDefault<Receta>(Select+"WHERE r.id=@id",new{id});if(r!=null)r.Medicamentos=c.Query<MedicamentoReceta>("SELECT medicamento,dosis,via,frecuencia,duracion FROM receta_medicamentos WHERE receta_id=@id ORDER BY posicion",new{id}).AsList();return r;}
    public int Guardar(Receta r,int usuarioId,bool emitir)
    {
        using var c=Open();using var t=c.BeginTransaction();
        var actual=r.Id==0?null:c.QuerySingleOrDefault<Receta>("SELECT * FROM recetas WHERE id=@Id",r,t);
        // Only drafts may be edited; an id that no longer exists is rejected the same way.
        if(r.Id>0&&(actual==null||actual.Estado!="borrador"))throw new InvalidOperationException("Sólo se editan borradores. Para corregir una receta emitida, anúlala y crea una nueva.");
        // Besides the stale-revision check, the pet and consultation of a stored draft cannot
        // change.
        if(actual!=null&&(actual.Revision!=r.Revision||actual.MascotaId!=r.MascotaId||actual.ConsultaId!=r.ConsultaId))throw new InvalidOperationException("La receta cambió en otra caja o se intentó cambiar el paciente o consulta. Ciérrala y vuelve a abrirla.");
        var mascota=c.QuerySingleOrDefault<Mascota>("SELECT * FROM mascotas WHERE id=@MascotaId AND activo=1",r,t);
        if(mascota==null)throw new ArgumentException("Selecciona una mascota activa.");
        if(r.ConsultaId!=null&&c.ExecuteScalar<int>("SELECT COUNT(*) FROM consultas WHERE id=@ConsultaId AND mascota_id=@MascotaId AND estado<>'cancelada'",r,t)!=1)throw new ArgumentException("La consulta no corresponde a la mascota o está cancelada.");
        var cliente=mascota.ClienteId==null?null:c.QuerySingleOrDefault<Cliente>("SELECT * FROM clientes WHERE id=@id",new{id=mascota.ClienteId},t);
        // Drafts may be saved without an owner; emitting needs one with a non-blank name.
        if(emitir&&(cliente==null||string.IsNullOrWhiteSpace(cliente.Nombre)))throw new ArgumentException("Asigna el propietario a la mascota antes de emitir la receta.");
        // Details are copied, so later edits to the pet or client do not alter the prescription.
        // Weight keeps up to three decimals, e.g. 4.5 prints as 4.5 kg.
        r.PacienteNombre=mascota.Nombre;r.PacienteDatos=$"{mascota.Folio} · {Especies.Nombre(mascota.Especie)} · {mascota.Raza}\nSexo: {mascota.Sexo} · Edad: {mascota.EdadTexto} · Peso: {(mascota.Peso.HasValue?mascota.Peso.Value.ToString("0.###")+" kg":"No registrado")}";r.PropietarioNombre=cliente?.Nombre;r.PropietarioTelefono=cliente?.Telefono;r.PropietarioDireccion=cliente?.Direccion;
        // A missing or blank business name falls back to Mi Veterinaria; missing address and phone
        // become empty strings.
        var negocio=c.Query<ConfiguracionItem>("SELECT clave,valor FROM configuracion WHERE clave IN ('negocio.nombre','negocio.direccion','negocio.telefono')",transaction:t).ToDictionary(x=>x.Clave,x=>x.Valor);r.NegocioNombre=negocio.TryGetValue("negocio.nombre",out var nombre)&&!string.IsNullOrWhiteSpace(nombre)?nombre:"Mi Veterinaria";r.NegocioDireccion=negocio.TryGetValue("negocio.direccion",out var dir)?dir:"";r.NegocioTelefono=negocio.TryGetValue("negocio.telefono",out var tel)?tel:"";
        r.Estado=emitir?"emitida":"borrador";r.FechaEmision=emitir?DateTime.Now:null;
        var args=new DynamicParameters(r);args.Add("usuarioId",usuarioId);
        // New prescriptions get a minimal row first, so the single UPDATE below fills every field
        // for new and existing ones alike.
        int id=r.Id;if(id==0)id=c.ExecuteScalar<int>("INSERT INTO recetas(mascota_id,consulta_id,fecha_creacion,creado_por,actualizado_por) VALUES(@MascotaId,@ConsultaId,@fecha,@usuarioId,@usuarioId); SELECT last_insert_rowid();",new{r.MascotaId,r.ConsultaId,fecha=DateTime.Now,usuarioId},t);
        args.Add("id",id);
        // No affected row means it stopped being a draft or its revision moved since it was read;
        // nothing is then committed.
        if(c.Execute("UPDATE recetas SET estado=@Estado,fecha_emision=@FechaEmision,veterinario=@Veterinario,cedula=@Cedula,indicaciones=@Indicaciones,paciente_nombre=@PacienteNombre,paciente_datos=@PacienteDatos,propietario_nombre=@PropietarioNombre,propietario_telefono=@PropietarioTelefono,propietario_direccion=@PropietarioDireccion,negocio_nombre=@NegocioNombre,negocio_direccion=@NegocioDireccion,negocio_telefono=@NegocioTelefono,actualizado_por=@usuarioId,revision=revision+@incremento WHERE id=@id AND estado='borrador' AND (@nuevo=1 OR revision=@Revision)",WithUpdateFlags(args,r.Id==0),t)!=1)throw new InvalidOperationException("Otra persona modificó la receta. Vuelve a abrirla.");
        // Lines are replaced wholesale and renumbered from 0 in list order.
        c.Execute("DELETE FROM receta_medicamentos WHERE receta_id=@id",new{id},t);int i=0;foreach(var m in r.Medicamentos)c.Execute("INSERT INTO receta_medicamentos(receta_id,posicion,medicamento,dosis,via,frecuencia,duracion) VALUES(@id,@position,@Medicamento,@Dosis,@Via,@Frecuencia,@Duracion)",new{id,position=i++,m.Medicamento,m.Dosis,m.Via,m.Frecuencia,m.Duracion},t);
        c.Execute("INSERT INTO auditoria(usuario_id,accion,entidad,entidad_id,detalle,fecha) VALUES(@usuarioId,@accion,'recetas',@id,@detalle,@fecha)",new{usuarioId,accion=emitir?"receta.emitir":"receta.borrador",id=id.ToString(),detalle=$"REC-{id:D6}",fecha=DateTime.Now},t);
        t.Commit();return id;
    }
    /// <summary>
    /// A new row gets nuevo=1, skipping the revision match, and incremento=0; an existing row at
    /// revision 3 must still be at 3 and becomes 4.
    /// </summary>
    static DynamicParameters WithUpdateFlags(DynamicParameters args,bool nuevo){args.Add("nuevo",nuevo?1:0);args.Add("incremento",nuevo?0:1);return args;}
    /// <summary>
    /// Drafts and emitted prescriptions can be voided once, only at the caller's revision; the
    /// reason is stored on the row and as audit detail.
    /// </summary>
    public void Anular(int id,int revision,string motivo,int usuarioId){using var c=Open();using var t=c.BeginTransaction();if(c.Execute("UPDATE recetas SET estado='anulada',motivo_anulacion=@motivo,fecha_anulacion=@fecha,actualizado_por=@usuarioId,revision=revision+1 WHERE id=@id AND revision=@revision AND estado<>'anulada'",new{id,revision,motivo,usuarioId,fecha=DateTime.Now},t)!=1)throw new InvalidOperationException("La receta cambió o ya está anulada. Vuelve a abrirla.");c.Execute("INSERT INTO auditoria(usuario_id,accion,entidad,entidad_id,detalle,fecha) VALUES(@usuarioId,'receta.anular','recetas',@id,@motivo,@fecha)",new{usuarioId,id=id.ToString(),motivo,fecha=DateTime.Now},t);t.Commit();}
}
