/*
 * e-Defter import phases without explicit values, so Okunuyor is 0, Karsilastiriliyor 1 and
 * Aktariliyor 2.
 */
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.EDefter;
using Calritix.Bvas.Core.Interfaces.Persistence;

namespace Calritix.Bvas.Core.EDefter;

public enum EDefterImportPhase
{
    Okunuyor,
    Karsilastiriliyor,
    Aktariliyor,
}
