/*
 * Immutable summary of five counters about SUNAT submission status.
 */
using Microsoft.EntityFrameworkCore;
using PuntoVenta.Core.Entidades;
using PuntoVenta.Sunat;

namespace PuntoVenta.Data.Servicios;

public sealed record EstadoSunatResumen(
    int EnviadosHoy, int Pendientes, int Rechazados, int PendientesMas24h, int ResumenesPendientes);
