/*
 * Declares three license states: Prueba, Activada and Bloqueada.
 */
namespace PuntoVenta.App.Servicios;

public enum EstadoLicencia { Prueba, Activada, Bloqueada }
