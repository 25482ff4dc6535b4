/*
 * Exception type that carries only a message given by the caller.
 */
using System;
using System.Security.Cryptography;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;
namespace MiVeterinaria.Services
{
    public class VentaException : Exception { public VentaException(string mensaje) : base(mensaje) { } }
}
