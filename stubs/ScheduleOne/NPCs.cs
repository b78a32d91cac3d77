// Stand-in for the game's Il2CppScheduleOne.NPCs and .NPCs.Behaviour: characters, their movement (Move
// sets where the NPC walks to) and the behaviours workers run at stations. A station behaviour does its
// packaging step at once when it begins (no animation time here).
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string ID;
        public string FirstName;
        public string LastName;
        public EMapRegion Region;
        public MSGConversation MSGConversation { get; set; }
        public NPCRelationData RelationData = new NPCRelationData();
        public NPCMovement Movement;

        public string FullName => string.IsNullOrEmpty(LastName) ? FirstName : FirstName + " " + LastName;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    }

    public class NPCSpeedController : MonoBehaviour
    {
        public float SpeedMultiplier = 1f;

        public void SetSpeedMultiplier(float mult) => SpeedMultiplier = mult;
    }

    public class NPCMovement : MonoBehaviour
    {
        public NPC _npc;
        public NPCSpeedController SpeedController;
        public Vector3 Destination;

        public Vector3 FootPosition => transform.position;

        /// <summary>Starts a walk to pos: every walk the NPC takes starts here.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Move(Vector3 pos) => Destination = pos;
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public class Behaviour : MonoBehaviour
    {
        public NPC Npc;
        public bool Active { get; set; }
    }

    /// <summary>Where an idle worker waits outside.</summary>
    public class WaitOutsideBehaviour : Behaviour
    {
        public Transform IdlePoint;
    }

    public class BrickPressBehaviour : Behaviour
    {
        public BrickPress Press;
        public bool PackagingInProgress { get; set; }

        /// <summary>Begins pressing when the press can begin.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StartPackaging()
        {
            if (Press != null && Press.GetState() == PackagingStation.EState.CanBegin) RpcLogic___BeginPackaging_2166136261();
        }

        /// <summary>The worker presses one brick at the press.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RpcLogic___BeginPackaging_2166136261()
        {
            PackagingInProgress = true;
            Press.PlayPressAnim();
            Press.CompletePress();
            PackagingInProgress = false;
        }
    }

    public class PackagingStationBehaviour : Behaviour
    {
        public PackagingStation Station;
        public bool PackagingInProgress { get; set; }

        /// <summary>Begins packaging when the station can begin.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StartPackaging()
        {
            if (Station != null && Station.GetState() == PackagingStation.EState.CanBegin) RpcLogic___BeginPackaging_2166136261();
        }

        /// <summary>The worker packs one package at the station.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RpcLogic___BeginPackaging_2166136261()
        {
            PackagingInProgress = true;
            Station.PackSingleInstance();
            PackagingInProgress = false;
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Relation
{
    public class NPCRelationData : Il2CppSystem.Object
    {
        public float NormalizedRelationDelta;
    }
}
