// Stand-in for the game's classes that the plugin reads and patches: the players, the network
// manager that knows the local player, the round, and held items with their batteries.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public int health = 100;
        public ulong playerClientId;
        public GrabbableObject currentlyHeldObjectServer;

        // Not inlined, so that patches on these methods always run.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber)
        {
            health = Math.Max(0, health - damageNumber);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer()
        {
            health = 0;
        }
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake() { Instance = this; }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public bool inShipPhase = true;

    private void Awake() { Instance = this; }
}

public class GrabbableObject : MonoBehaviour
{
    public Battery insertedBattery;
}

public class Battery
{
    public float charge;

    public Battery(float charge) { this.charge = charge; }
}
