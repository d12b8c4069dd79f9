/*
 * Holds one immutable progress reading: percentage, byte rate, and remaining time, which may be
 * absent.
 */
using System;

namespace Ixlador.Launcher.Services;

internal sealed record Transfer(double Percentage, double BytesPerSecond, TimeSpan? Remaining);
