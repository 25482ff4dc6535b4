using System;
using System.Collections.Generic;
using System.Linq;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Services
{
    public class CompraService
    {
        private readonly ICompraRepository _repo;
        public CompraService(ICompraRepository repo) { _repo = repo; }

        /// <summary>
        /// Stock rises by each line's quantity; with actualizarCosto the product cost becomes the
        /// line's unit cost. proveedorId null means a purchase with no supplier. Returns the
        /// stored purchase with Id, Fecha and Total.
        /// </summary>
        public Compra RegistrarCompra(int? proveedorId, IList<CompraLinea> lineas, string nota, bool actualizarCosto, int usuarioId)
        {
            if (lineas == null || lineas.Count == 0) throw new ArgumentException("Agregue al menos un producto.");
            foreach (var l in lineas)
            {
                if (l.Cantidad <= 0) throw new ArgumentException($"La cantidad de {l.Nombre} debe ser mayor a cero.");
                if (l.CostoUnitario < 0) throw new ArgumentException($"El costo de {l.Nombre} no puede ser negativo.");
            }
            var compra = new Compra
            {
                ProveedorId = proveedorId,
                UsuarioId = usuarioId,
                Nota = (nota ?? "").Trim(),
                Total = lineas.Sum(l => l.Subtotal),
                Detalles = lineas.Select(l => new DetalleCompra
                {
                    ProductoId = l.ProductoId, ProductoNombre = l.Nombre, Cantidad = l.Cantidad,
                    CostoUnitario = l.CostoUnitario, Subtotal = l.Subtotal
                }).ToList()
            };
            return _repo.Registrar(compra, actualizarCosto);
        }

        /// <summary>
        /// Purchases from the start of desde's day to the end of hasta's day, newest first;
        /// proveedorId null means every supplier.
        /// </summary>
        public List<Compra> Listar(DateTime desde, DateTime hasta, int? proveedorId = null)
            => _repo.Listar(desde.Date, hasta.Date.AddDays(1).AddTicks(-1), proveedorId);

        /// <summary>The purchase with its lines, or null.</summary>
        public Compra ObtenerPorId(int id) => _repo.ObtenerPorId(id);
    }
}
