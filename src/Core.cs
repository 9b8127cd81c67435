using MelonLoader;
using Sideload.Calls;

[assembly: MelonInfo(typeof(Sideload.Core), "Sideload", WelteNia.ModVersion.Current, "WelteNia")]

namespace Sideload;

/// <summary>
/// The class the mod loader creates. It holds the mod's logger for every part, and hands the
/// loader's frame update to the calls, which run on the main thread only.
/// </summary>
internal sealed class Core : MelonMod
{
    internal static MelonLogger.Instance Log { get; private set; }

    public override void OnInitializeMelon() => Log = LoggerInstance;

    public override void OnUpdate() => CallCenter.Tick();
}
