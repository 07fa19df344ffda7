// Stand-in for the Chaos Armor host plug-in (GUID com.evdabex.vlcejesterarmor), on which the Zalriro plug-in
// hard-depends: a plain plug-in whose Config holds Author/AuthorMode (bool, default false) and nothing else.
using BepInEx;

[BepInPlugin(Guid, "Chaos Armor (host stand-in)", "1.0.0")]
public sealed class VlceJesterArmorHost : BaseUnityPlugin
{
    public const string Guid = "com.evdabex.vlcejesterarmor";

    private void Awake()
    {
        Config.Bind("Author", "AuthorMode", false, "Author mode for the author's own avatar support.");
    }
}
