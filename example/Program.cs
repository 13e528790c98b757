// The example host: does the game's and BepInEx's part of starting the plugin, on the stand-ins in
// stubs/. It loads the plugin from BepInEx/plugins beside this program, starts a run and steps the
// frame loop; the local player only turns to the nearest enemy and pulls the trigger of its gun.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;

internal static class Program
{
    private const float FrameDelta = 1f / 60f;

    private static int Main(string[] args)
    {
        int floor = 1;
        float seconds = 120f;
        float fireInterval = 0.3f;
        int hostPort = 0;
        int joinPort = 0;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            float value = float.Parse(args[i + 1], CultureInfo.InvariantCulture);
            switch (args[i])
            {
                case "--floor": floor = (int)value; break;
                case "--seconds": seconds = value; break;
                case "--fire-interval": fireInterval = value; break;
                case "--host": hostPort = (int)value; break;
                case "--join": joinPort = (int)value; break;
                default:
                    Console.Error.WriteLine("usage: ArenaHost [--floor N] [--seconds S] [--fire-interval S (0: never)] [--host PORT | --join PORT]");
                    return 2;
            }
        }

        new GameObject("Run Manager").AddComponent<RunManager>();
        if ((hostPort > 0 && !PhotonNetwork.CreateRoom(hostPort)) || (joinPort > 0 && !PhotonNetwork.JoinRoom(joinPort)))
        {
            Console.Error.WriteLine("[Host] Could not open the room on port " + (hostPort > 0 ? hostPort : joinPort) + ".");
            return 1;
        }

        Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "BepInEx"));
        // A joining player waits for the master's level instead of starting its own.
        if (joinPort == 0)
        {
            RunManager.instance.levelsCompleted = floor - 1;
            RunManager.instance.ChangeLevel(false, false);
        }

        // In a room both processes step in real time, so that they play the same moment.
        bool realTime = hostPort > 0 || joinPort > 0;
        var clock = Stopwatch.StartNew();
        int startCompleted = -1;
        float fireTimer = fireInterval;
        float stopTimer = -1f;
        for (int frame = 0; frame * FrameDelta < seconds; frame++)
        {
            Engine.Step(FrameDelta);
            if (startCompleted < 0 && RunManager.instance.levelCurrent != null)
            {
                startCompleted = RunManager.instance.levelsCompleted;
            }

            if (stopTimer < 0f && startCompleted >= 0 && RunManager.instance.levelsCompleted > startCompleted)
            {
                Console.WriteLine("[Host] The level changed after the clear; stopping.");
                // A second more lets the other side hear the change.
                stopTimer = 1f;
            }

            if (stopTimer >= 0f && (stopTimer -= FrameDelta) <= 0f)
            {
                break;
            }

            fireTimer -= FrameDelta;
            if (AimAtNearestEnemy() && fireInterval > 0f && fireTimer <= 0f)
            {
                fireTimer = fireInterval;
                PullTrigger();
            }

            if (realTime)
            {
                int ahead = (int)((frame + 1) * FrameDelta * 1000f - clock.ElapsedMilliseconds);
                if (ahead > 0)
                {
                    Thread.Sleep(ahead);
                }
            }
        }

        PhotonNetwork.Disconnect();
        return 0;
    }

    // Turns the local player, while it lives, toward the nearest living enemy: the hit capsule of a dying
    // one is off.
    private static bool AimAtNearestEnemy()
    {
        PlayerController controller = PlayerController.instance;
        if (!controller || !controller.playerAvatarScript || controller.playerAvatarScript.playerHealth.health <= 0)
        {
            return false;
        }

        Transform body = controller.playerAvatarScript.transform;
        int enemyLayer = LayerMask.NameToLayer("Enemy");
        Vector3 best = Vector3.zero;
        float bestDistance = float.MaxValue;
        foreach (CapsuleCollider hitBox in UnityEngine.Object.FindObjectsOfType<CapsuleCollider>())
        {
            float distance = Vector3.Distance(body.position, hitBox.transform.position);
            if (hitBox.enabled && hitBox.gameObject.layer == enemyLayer && distance < bestDistance)
            {
                best = hitBox.transform.position;
                bestDistance = distance;
            }
        }

        Vector3 flat = new Vector3(best.x - body.position.x, 0f, best.z - body.position.z);
        if (bestDistance == float.MaxValue || flat.sqrMagnitude < 0.0001f)
        {
            return false;
        }

        body.rotation = Quaternion.LookRotation(flat, Vector3.up);
        return true;
    }

    // As a click does: Shoot on the gun that the local player holds.
    private static void PullTrigger()
    {
        PhysGrabber grabber = PhysGrabber.instance;
        ItemGun gun = grabber && grabber.grabbedObject ? grabber.grabbedObject.GetComponent<ItemGun>() : null;
        if (gun)
        {
            gun.Shoot();
        }
    }
}
