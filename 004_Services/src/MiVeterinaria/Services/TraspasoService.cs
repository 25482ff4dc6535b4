/*
 * Manages inventory transfers between branches on the local side. Crear checks every line against
 * stock, takes the next folio from configuration, subtracts the quantities from this branch and
 * stores the record as "enviado" with EsMioOrigen set. Confirmar and Rechazar act only on incoming
 * records still in "enviado": confirming adds the received quantities, creating a product when its
 * code is unknown, and rejecting only changes the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;
namespace MiVeterinaria.Services
{
    public class TraspasoService
    {
        private readonly ITraspasoRepository _repo;private readonly IProductoRepository _productos;private readonly ConfiguracionService _config;
        public TraspasoService(ITraspasoRepository repo,IProductoRepository productos,ConfiguracionService config){_repo=repo;_productos=productos;_config=config;}
        public List<TraspasoLocal> Listar(int limite=200){return _repo.Listar(limite);}
        public int ContarEntrantes(){return _repo.ContarEntrantes();}
        public TraspasoLocal Obtener(string uid){return _repo.ObtenerPorUid(uid);}
        /// <summary>Crea el paquete, descuenta del origen y lo deja en "enviado".</summary>
        public string Crear(string destinoId,string destinoNombre,List<TraspasoItemLocal> items,string nota,int usuarioId)
        {
            if(string.IsNullOrWhiteSpace(destinoId))throw new InvalidOperationException("Elige la sucursal destino.");
            // Each accepted line is paired with its product so later lines for the same product
            // are checked against the running total; with Existencia 5 and two lines of 3, the
            // second check is 5 < 3+3 and throws.
            var validos=new List<KeyValuePair<Producto,TraspasoItemLocal>>();
            // Null items and non-positive quantities are skipped silently. A missing product or
            // short stock, counting every line of the same product, aborts before any stock or
            // counter changes.
            foreach(var i in items??new List<TraspasoItemLocal>()){if(i==null||i.Cantidad<=0)continue;var p=_productos.ObtenerPorCodigo(i.Codigo);if(p==null)throw new InvalidOperationException("Producto no encontrado: "+i.Codigo);if(p.Existencia<i.Cantidad+validos.Where(v=>v.Key.Id==p.Id).Sum(v=>v.Value.Cantidad))throw new InvalidOperationException("Stock insuficiente de "+p.Nombre+" (hay "+p.Existencia+").");validos.Add(new KeyValuePair<Producto,TraspasoItemLocal>(p,i));}
            if(validos.Count==0)throw new InvalidOperationException("Agrega al menos un producto con cantidad.");
            // The counter starts at 1 and is padded to five digits, so a value of 7 gives
            // "TRAS-00007" and stores 8; it advances before any stock change.
            int cons=_config.GetInt("traspaso.consecutivo",1);string folio="TRAS-"+cons.ToString("D5");_config.Guardar("traspaso.consecutivo",(cons+1).ToString());
            // The Uid is a new Guid written as 32 hex digits, and Fecha is local time as text.
            var t=new TraspasoLocal{Uid=Guid.NewGuid().ToString("N"),Folio=folio,OrigenId=_config.Get("sucursal.id",""),OrigenNombre=_config.Get("sucursal.nombre",""),DestinoId=destinoId,DestinoNombre=destinoNombre,Fecha=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),Estado="enviado",Nota=nota,EsMioOrigen=true};
            foreach(var it in validos)t.Items.Add(new TraspasoItemLocal{Codigo=it.Value.Codigo,Nombre=it.Key.Nombre,Cantidad=it.Value.Cantidad});
            // Stock is subtracted per line, so two lines of one code make two movements, both
            // tagged with the folio.
            foreach(var it in validos)_productos.AjustarExistenciaPorCodigo(it.Value.Codigo,-it.Value.Cantidad,usuarioId,"Traspaso salida",folio);
            _repo.CrearLocal(t);return folio;
        }
        /// <summary>Marca como recibido y suma existencia (busca por código de barras).</summary>
        public void Confirmar(string uid,int usuarioId)
        {
            // Records created here have EsMioOrigen set, so this branch cannot receive its own
            // shipment.
            var t=_repo.ObtenerPorUid(uid);if(t==null||t.EsMioOrigen||t.Estado!="enviado")throw new InvalidOperationException("El traspaso no está disponible para recibir.");
            // When AjustarExistenciaPorCodigo returns false, the line becomes a new product
            // holding the received quantity.
            foreach(var it in t.Items){if(!_productos.AjustarExistenciaPorCodigo(it.Codigo,it.Cantidad,usuarioId,"Traspaso entrada",t.Folio))CrearProductoRecibido(it);}
            // The state changes only after every line has been added to stock.
            _repo.CambiarEstado(uid,"recibido");_repo.MarcarEntrada(uid);
        }
        public void Rechazar(string uid)
        {
            var t=_repo.ObtenerPorUid(uid);if(t==null||t.EsMioOrigen||t.Estado!="enviado")throw new InvalidOperationException("El traspaso no está disponible.");
            _repo.CambiarEstado(uid,"rechazado");
        }
        private void CrearProductoRecibido(TraspasoItemLocal it)
        {
            // The new product uses the code as barcode, falls back to the code for a blank name,
            // and starts with zero price and cost.
            _productos.Crear(new Producto{CodigoBarras=it.Codigo,Nombre=string.IsNullOrWhiteSpace(it.Nombre)?it.Codigo:it.Nombre,Existencia=it.Cantidad,PrecioVenta=0,Costo=0,Activo=true,EsVendible=true,Unidad="pieza"});
        }
    }
}
