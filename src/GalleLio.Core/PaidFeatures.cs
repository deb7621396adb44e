/*
 * Decides whether a profile may use a custom logo, from its plan name, its blocked flag and its
 * expiry compared with the relay's clock.
 */
namespace GalleLio.Core;

/// Decisões puras de quais recursos um plano libera. Um lugar só para a
/// regra.
public static class PaidFeatures
{
    /// A logomarca é um recurso de plano pago.
    /// Lifetime vitalício, Annual vale enquanto não vencer (e o relógio é o
    /// do SERVIDOR, nunca o deste lado); bloqueada nunca aplica, mesmo com
    /// plano ainda válido.
    public static bool CanCustomizeLogo(AccountProfile? profile, DateTimeOffset serverNow)
    {
        if (profile is null || profile.Blocked) return false;
        if (profile.Plan == "lifetime") return true;
        // Plan names are compared case-sensitively. An annual plan with no expiry, or one that
        // expires exactly at serverNow, is refused.
        return profile.Plan == "annual" && profile.Expires is { } expires && expires > serverNow;
    }
}
