namespace LorroVel;

/// <summary>
/// One selectable name for a single snap-kit button, contract-shaped for the
/// carousel. Every snap-kit button position — regardless of whether the kit
/// activates it — always carries a name here, and always carries an enabled
/// checkbox. <paramref name="Hidden"/> is the USER's visibility preference,
/// stored locally and mirrored to HA best-effort: it never filters this list
/// and never disables the checkbox. The card renders it muted and excluded
/// from the overlay while checked; whether the button actually fires stays
/// gated per-kit by HA.
/// </summary>
/// <param name="Id">The button's entity_id in the HA timestamp namespace, or a
/// carousel-local id for a button HA hasn't reported yet. The save action
/// resolves this back to the full selection entity_id.</param>
/// <param name="Name">The button's name in HA's namespace: state.name with
/// friendly_name as the deferred fallback. Never device_class alone.</param>
/// <param name="Hidden">Whether this button is set Hidden (muted, excluded
/// from the overlay while checked) under the current profile's rule — the
/// universal <c>*_controller</c> rule or a saved per-user <c>hidden:</c>
/// entry. The card renders this as the checkbox's checked state.</param>
public sealed record KitButtonChoice(string Id, string Name, bool Hidden);
