// Stand-in for Splatform (Valheim's platform layer): PlatformManager.DistributionPlatform with its local user and
// PlatformUserID in its canonical "<Platform>_<id>" form (e.g. "Steam_76561198000000000"). No user is signed in
// unless the host sets one: PlatformManager.DistributionPlatform = new HostDistributionPlatform { LocalUser =
// new HostLocalUser(new PlatformUserID("Steam", "76561198000000000"), true) }.
namespace Splatform
{
    public interface IDistributionPlatform
    {
        ILocalUser LocalUser { get; }
    }

    public interface ILocalUser
    {
        bool IsSignedIn { get; }
        PlatformUserID PlatformUserID { get; }
    }

    public static class PlatformManager
    {
        /// <summary>Host side: settable; starts as a platform with no local user.</summary>
        public static IDistributionPlatform DistributionPlatform { get; set; } = new HostDistributionPlatform();
    }

    /// <summary>Host side: a distribution platform whose local user the host sets (null for none).</summary>
    public sealed class HostDistributionPlatform : IDistributionPlatform
    {
        public ILocalUser LocalUser { get; set; }
    }

    /// <summary>Host side: a local user with a fixed identity.</summary>
    public sealed class HostLocalUser : ILocalUser
    {
        public HostLocalUser(PlatformUserID id, bool signedIn)
        {
            PlatformUserID = id;
            IsSignedIn = signedIn;
        }

        public bool IsSignedIn { get; }
        public PlatformUserID PlatformUserID { get; }
    }

    public readonly struct PlatformUserID
    {
        private readonly string platform, id;

        public PlatformUserID(string platform, string userID)
        {
            this.platform = platform;
            id = userID;
        }

        /// <summary>Both the platform name and the user id are present.</summary>
        public bool IsValid { get { return !string.IsNullOrEmpty(platform) && !string.IsNullOrEmpty(id); } }

        /// <summary>The canonical form "&lt;Platform&gt;_&lt;id&gt;"; empty when not valid.</summary>
        public override string ToString() { return IsValid ? platform + "_" + id : ""; }
    }
}
