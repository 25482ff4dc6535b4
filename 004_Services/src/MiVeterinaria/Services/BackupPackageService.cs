/*
 * Packs the business's SQLite database and its attached images, photos and logo into a validated
 * zip, and installs such a zip on another installation. Create copies the live database into a
 * staging folder and checks its identity against the manifest. It then moves attachments to
 * hash-named relative paths and strips fiscal credentials, before hashing every staged file into
 * the manifest and zipping. Restoring calls PrepareRestore, which checks the package against the
 * chosen cloud account and branch and unpacks it into a stage folder. InstallRestore, on that same
 * stage, rewrites the stored paths as absolute ones under the destination, clears sync and report
 * state, and moves the folder into place.
 */
using Dapper;
using Kodomo.Access;
using Kodomo.Access.Backups;using Microsoft.Data.Sqlite;using MiVeterinaria.Data.Database;using System;using System.Collections.Generic;using System.IO;using System.IO.Compression;using System.Linq;
namespace MiVeterinaria.Services{public sealed class BackupPackageService{readonly string data;
/// <summary>
/// Every relative attachment path is later resolved against this absolute data folder.
/// </summary>
public BackupPackageService(string directory){data=Path.GetFullPath(directory);}
/// <summary>
/// With pooling off, disposing the connection really closes the file, so the stage folder can be
/// deleted, zipped or moved right after.
/// </summary>
static SqliteConnection Open(string path,bool readOnly=false){var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path,Mode=readOnly?SqliteOpenMode.ReadOnly:SqliteOpenMode.ReadWriteCreate,Pooling=false}.ToString());c.Open();return c;}
/// <summary>
/// The live database is opened read-only and copied through SQLite's backup API, so all edits below
/// touch only the staged copy. Each product, pending-detail and pet attachment is replaced by a
/// relative path such as "imagenes/&lt;hash&gt;.png" pointing into the stage.
/// </summary>
public string Create(string destination,BackupPackageManifest m){Directory.CreateDirectory(destination);var stage=Path.Combine(destination,".preparando-"+Guid.NewGuid().ToString("N"));var zip=Path.Combine(destination,$"veterinaria_completo_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0,6)}.zip");Directory.CreateDirectory(stage);try{using(var src=Open(Path.Combine(data,"miveterinaria.db"),true))using(var dst=Open(Path.Combine(stage,"miveterinaria.db")))src.BackupDatabase(dst);using(var db=Open(Path.Combine(stage,"miveterinaria.db"))){ValidateDatabase(db,m);m.Schema=db.ExecuteScalar<int>("PRAGMA user_version");m.CreatedUtc=DateTimeOffset.UtcNow.ToString("o");m.Files=new List<BackupPackageFile>();m.Reconfigure=new List<string>{"Activación del equipo","Informes por correo en la nueva principal","Sellos CSD y acceso al PAC"};foreach(var table in new[]{"productos","pendientes_detalle"})foreach(dynamic r in db.Query($"SELECT id,imagen_path FROM {table} WHERE imagen_path IS NOT NULL AND imagen_path<>''")){string rel=CopyAsset((string)r.imagen_path,"imagenes",stage);db.Execute("UPDATE "+table+" SET imagen_path=@path WHERE id=@id",new{path=rel,id=(long)r.id});}
foreach(dynamic r in db.Query("SELECT id,foto FROM mascotas WHERE foto IS NOT NULL AND foto<>''")){string rel=CopyAsset((string)r.foto,"imagenes",stage);db.Execute("UPDATE mascotas SET foto=@path WHERE id=@id",new{path=rel,id=(long)r.id});}
// secure_delete, followed by the WAL checkpoint and VACUUM, keeps the deleted CSD and PAC
// credentials from lingering in free pages or the WAL file. Invoicing is switched off so the copy
// cannot stamp invoices until it is set up again.
string logo=db.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='negocio.logo_path'");if(!string.IsNullOrWhiteSpace(logo))db.Execute("UPDATE configuracion SET valor=@p WHERE clave='negocio.logo_path'",new{p=CopyAsset(logo,"logos",stage)});db.Execute("PRAGMA secure_delete=ON");db.Execute("DELETE FROM configuracion WHERE clave IN ('cfdi.csd_cer_path','cfdi.csd_key_path','cfdi.csd_password','cfdi.pac_token','cfdi.pac_usuario','fiscal.password','fiscal.token','fiscal.csd_password')");db.Execute("INSERT OR REPLACE INTO configuracion(clave,valor) VALUES('cfdi.activo','0')");db.Execute("PRAGMA wal_checkpoint(TRUNCATE)");db.Execute("VACUUM");}
// This runs after the connection is disposed, so the database file is final. A stage file
// "…\.preparando-ab\imagenes\x.png" becomes "imagenes/x.png". manifest.json is written later, so
// it never lists itself.
foreach(var f in Directory.EnumerateFiles(stage,"*",SearchOption.AllDirectories))m.Files.Add(new BackupPackageFile{Path=f.Substring(stage.Length+1).Replace('\\','/'),Bytes=new FileInfo(f).Length,Sha256=BackupArchive.Digest(f)});
// The byte limit applies to the sum of the staged files, before compression. The zip is validated
// after it is built, and any failure here reaches the catch, which deletes the partial zip.
if(m.Files.Sum(f=>f.Bytes)>532676608L)throw new InvalidDataException("El respaldo completo excede 512 MB. Tu respaldo local de la base se conserva.");File.WriteAllBytes(Path.Combine(stage,"manifest.json"),WireJson.Encode(m));ZipFile.CreateFromDirectory(stage,zip,CompressionLevel.Optimal,false);BackupArchive.Validate(zip,null);return zip;}
catch{if(File.Exists(zip))File.Delete(zip);throw;}finally{if(Directory.Exists(stage))Directory.Delete(stage,true);}}
/// <summary>
/// A relative path like "fotos/a.jpg" resolves to data\fotos\a.jpg. The file is refused if its
/// extension is off the list, it is missing, or it is a reparse point. Files are named by their
/// content hash, so identical attachments share one copy and later rows skip File.Copy.
/// </summary>
string CopyAsset(string original,string folder,string stage){string source=Path.IsPathRooted(original)?original:Path.Combine(data,original.Replace('/',Path.DirectorySeparatorChar));source=Path.GetFullPath(source);string ext=Path.GetExtension(source).ToLowerInvariant();if(!new[]{".png",".jpg",".jpeg",".gif",".bmp",".webp",".pdf"}.Contains(ext))throw new InvalidDataException("Un archivo adjunto tiene un formato no admitido: "+Path.GetFileName(source));if(!File.Exists(source))throw new FileNotFoundException("Falta una imagen o receta del respaldo: "+Path.GetFileName(source));if((File.GetAttributes(source)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("No se pueden respaldar enlaces a otros archivos.");string rel=folder+"/"+BackupArchive.Digest(source)+ext,dest=Path.Combine(stage,rel.Replace('/',Path.DirectorySeparatorChar));Directory.CreateDirectory(Path.GetDirectoryName(dest));if(!File.Exists(dest))File.Copy(source,dest);return rel;}
public static void ValidateDatabase(SqliteConnection c,BackupPackageManifest m)
{
    // Only schema versions 1 to DbInitializer.VersionEsquemaActual are accepted, and all eight core tables must exist.
    if (
        c.ExecuteScalar<string>("PRAGMA integrity_check") != "ok"
        || c.ExecuteScalar<int>("PRAGMA user_version") < 1
        || c.ExecuteScalar<int>("PRAGMA user_version") > DbInitializer.VersionEsquemaActual
        || c.ExecuteScalar<int>("SELECT count(*) FROM sqlite_master WHERE type='table' AND name IN (" +
                              "'usuarios','productos','ventas','configuracion','mascotas','consultas','lab_estudios','lab_adjuntos')") != 8
    )
        throw new InvalidDataException("La base no es un respaldo íntegro de Mi Veterinaria o requiere actualizar el programa.");

    // A missing row reads as null, which also fails this check.
    if (c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='sistema.producto'")
        != "mi-veterinaria-pos")
        throw new InvalidDataException("El respaldo pertenece a otro producto.");

    // LocalOnly chooses which identity keys are compared. For example, a local package requires
    // "respaldo.local.base-id" to equal m.DatabaseId. A missing key reads as null and matches only
    // a null manifest field.
    string prefix = m.LocalOnly ? "respaldo.local." : "nube.";
    foreach (var key in new[]{
        new[]{prefix+"base-id", m.DatabaseId},
        new[]{prefix+"cuenta-id", m.AccountId},
        new[]{prefix+"negocio-id", m.BusinessId},
        new[]{prefix+"sucursal-id", m.BranchId}
    })
        if (c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave=@k", new{k=key[0]}) != key[1])
            throw new InvalidDataException("El respaldo pertenece a otra cuenta o sucursal. No se pueden combinar.");
}
/// <summary>
/// The manifest is read and matched against the account and branch first. Only then is the stage
/// folder passed to the second Validate call, after which the database is opened from the stage.
/// The staged schema must equal the one recorded at Create time.
/// </summary>
public static BackupPackageManifest PrepareRestore(string zip,string stage,CloudReply account,CloudBranch branch){var m=BackupArchive.Validate(zip,null);if(m.LocalOnly)throw new InvalidDataException("Esta es una copia local completa. No corresponde a una cuenta de nube ni puede combinarse con sus sucursales.");if(m.AccountId!=account.AccountId||m.BusinessId!=branch.BusinessId||m.BranchId!=branch.Id||m.DatabaseId!=branch.DatabaseId)throw new InvalidDataException("El respaldo no corresponde a la cuenta y sucursal seleccionadas.");BackupArchive.Validate(zip,stage);using(var db=Open(Path.Combine(stage,"miveterinaria.db"))){ValidateDatabase(db,m);if(db.ExecuteScalar<int>("PRAGMA user_version")!=m.Schema)throw new InvalidDataException("El esquema no coincide con el manifiesto.");}return m;}
/// <summary>
/// Refuses any destination that already holds a database. Each stored relative path must pass
/// SafePath before it is joined onto the destination, so "imagenes/x.png" becomes
/// "&lt;destination&gt;\imagenes\x.png".
/// </summary>
public static void InstallRestore(string stage,string destination){if(File.Exists(Path.Combine(destination,"miveterinaria.db")))throw new InvalidOperationException("Esta instalación ya tiene una base de datos. Recupera en una instalación nueva para evitar mezclar negocios.");string parent=Path.GetDirectoryName(destination),old=destination+".antes-"+Guid.NewGuid().ToString("N");bool moved=false;using(var c=Open(Path.Combine(stage,"miveterinaria.db"))){foreach(var table in new[]{"productos","pendientes_detalle"})foreach(dynamic r in c.Query($"SELECT id,imagen_path FROM {table} WHERE imagen_path IS NOT NULL AND imagen_path<>''")){string p=(string)r.imagen_path;if(!BackupArchive.SafePath(p))throw new InvalidDataException("Ruta de imagen inválida.");c.Execute("UPDATE "+table+" SET imagen_path=@p WHERE id=@id",new{p=Path.Combine(destination,p.Replace('/',Path.DirectorySeparatorChar)),id=(long)r.id});}foreach(dynamic r in c.Query("SELECT id,foto FROM mascotas WHERE foto IS NOT NULL AND foto<>''")){string p=(string)r.foto;if(!BackupArchive.SafePath(p))throw new InvalidDataException("Ruta de foto inválida.");c.Execute("UPDATE mascotas SET foto=@path WHERE id=@id",new{path=Path.Combine(destination,p.Replace('/',Path.DirectorySeparatorChar)),id=(long)r.id});}
// IsNullOrEmpty here lets a whitespace-only logo value reach SafePath, whereas Create skipped it
// with IsNullOrWhiteSpace.
string logo=c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave='negocio.logo_path'");if(!string.IsNullOrEmpty(logo)){if(!BackupArchive.SafePath(logo))throw new InvalidDataException("Ruta de logo inválida.");c.Execute("UPDATE configuracion SET valor=@p WHERE clave='negocio.logo_path'",new{p=Path.Combine(destination,logo.Replace('/',Path.DirectorySeparatorChar))});}
// Pending and accepted report sends are cancelled and emptied, so the restored machine does not
// send mail queued on the old one.
c.Execute("UPDATE informes_envios SET estado='cancelado',contenido='',error='Equipo recuperado: verifica el correo en la nueva principal' WHERE estado IN ('pendiente','aceptado')");
// Restaurar en una máquina distinta no debe arrastrar la identidad validada del respaldo.
c.Execute("DELETE FROM configuracion WHERE clave IN ('sync.token','sync.codigo','sync.machine_fallback');INSERT OR REPLACE INTO configuracion(clave,valor) VALUES('sync.automatico','0')");c.Execute("DELETE FROM informes_config;");if(c.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='red_equipos'")>0)c.Execute("DELETE FROM red_equipos;");c.Execute("INSERT OR REPLACE INTO configuracion(clave,valor) VALUES('respaldo.automatico','1')");c.Execute("DELETE FROM configuracion WHERE clave IN ('respaldo.carpeta','respaldo.ultimo')");
}
// Si el destino existía, se aparca y se devuelve a su lugar si el movimiento falla.
try
{
Directory.CreateDirectory(parent);
// The parked folder name ends in a fresh GUID, so it cannot collide with an earlier parked copy.
if(Directory.Exists(destination)){Directory.Move(destination,old);moved=true;}
// Directory.Move cannot cross volumes, so the stage must sit on the same volume as the
// destination. If this move fails, the catch puts the parked folder back only when nothing took
// its place.
Directory.Move(stage,destination);
}catch{if(moved&&!Directory.Exists(destination))Directory.Move(old,destination);throw;}}}}
