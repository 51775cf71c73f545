/*
 * Kinds of e-Defter import plan, numbered 0 to 3 in declaration order.
 */
namespace Calritix.Bvas.Core.Enums;

public enum EDefterImportPlanKind
{
    YeniIceAktarim = 0,
    TaslakDegistiriliyor = 1,
    BeratliEkYukleme = 2,
    Cakisma = 3,
}
