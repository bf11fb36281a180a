// Stand-in for the game's FATE manager, server clock, loaded-addon list and FATE progress addon (FFXIVClientStructs):
// unmanaged structs that the host fills through GameMemory (each StandInFate keeps its own FateContext).
using FFXIVClientStructs.FFXIV.Client.Game.Fate;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using FFXIVClientStructs.Interop;
using FFXIVClientStructs.STD;
using FFXIVClientStructs.StandIn;

namespace FFXIVClientStructs.FFXIV.Client.Game.Fate
{
    public struct FateContext
    {
        public ushort FateId;
        public int StartTimeEpoch;
        public short Duration;
    }

    public unsafe struct FateManager
    {
        public StdVector<Pointer<FateContext>> Fates;

        public static FateManager* Instance() => GameMemory.Single<FateManager>();

        public FateContext* GetFateById(ushort fateId)
        {
            for (var fate = Fates.First; fate < Fates.Last; fate++)
            {
                if (fate->Value->FateId == fateId)
                    return fate->Value;
            }

            return null;
        }
    }
}

namespace FFXIVClientStructs.FFXIV.Client.System.Framework
{
    public partial struct Framework
    {
        /// <summary>The game server's clock in Unix seconds; the stand-in's server is this machine.</summary>
        public static long GetServerTime() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}

namespace FFXIVClientStructs.FFXIV.Client.System.String
{
    /// <summary>The game's string type; the plug-in only imports its namespace.</summary>
    public struct Utf8String;
}

namespace FFXIVClientStructs.FFXIV.Component.GUI
{
    public unsafe struct AtkUnitList
    {
        public Pointer<AtkUnitBase>* Entries;
        public ushort Count;
    }

    public struct AtkUnitManager
    {
        public AtkUnitList AllLoadedUnitsList;
    }

    public unsafe partial struct AtkStage
    {
        public RaptureAtkUnitManager* RaptureAtkUnitManager;

        public static AtkStage* Instance() => GameMemory.Stage();
    }
}

namespace FFXIVClientStructs.FFXIV.Client.UI
{
    public struct RaptureAtkUnitManager
    {
        public AtkUnitManager AtkUnitManager;
    }

    public struct AddonFateProgress
    {
        public AtkUnitBase AtkUnitBase;
    }
}

namespace FFXIVClientStructs.StandIn
{
    public static unsafe partial class GameMemory
    {
        private const int FateCapacity = 64;

        /// <summary>Points the FATE manager at the FATE contexts of the FATE table (at most 64).</summary>
        public static void SetFates(IReadOnlyList<nint> contexts)
        {
            var manager = FateManager.Instance();
            if (manager->Fates.First is null)
                manager->Fates.First = Alloc<Pointer<FateContext>>(FateCapacity);
            var count = Math.Min(contexts.Count, FateCapacity);
            for (var i = 0; i < count; i++)
                manager->Fates.First[i].Value = (FateContext*)contexts[i];
            manager->Fates.Last = manager->Fates.First + count;
        }

        /// <summary>The stage, its unit manager's loaded list holding every addon the game has created.</summary>
        public static AtkStage* Stage()
        {
            var stage = Single<AtkStage>();
            stage->RaptureAtkUnitManager = Single<RaptureAtkUnitManager>();
            ref var loaded = ref stage->RaptureAtkUnitManager->AtkUnitManager.AllLoadedUnitsList;
            lock (Addons)
            {
                loaded.Entries = Alloc<Pointer<AtkUnitBase>>(Addons.Count);
                loaded.Count = (ushort)Addons.Count;
                var i = 0;
                foreach (var address in Addons.Values)
                    loaded.Entries[i++].Value = (AtkUnitBase*)address;
            }

            return stage;
        }
    }
}
