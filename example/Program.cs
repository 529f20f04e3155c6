using System;
using System.Threading;
using UnityEngine;

namespace TorvaRio.RemoteInspector {
    /// <summary>
    /// Plays the engine's part: builds a small scene, puts RemoteInspector on it, calls Start, then
    /// Update about 60 times a second until Ctrl+C, then OnDestroy.
    /// </summary>
    public static class Program {
        public static void Main(string[] args) {
            GameObject player = new GameObject("Player");
            player.AddComponent<Renderer>();
            GameObject weapon = new GameObject("Weapon");
            weapon.transform.parent = player.transform;
            weapon.SetActive(false);
            new GameObject("HUD").AddComponent<Canvas>();

            RemoteInspector inspector = new GameObject("RemoteInspector").AddComponent<RemoteInspector>();
            if (args.Length > 0)
                inspector.ListenPort = int.Parse(args[0]);
            inspector.Start();
            UnityEngine.Debug.Log("Listening on localhost:" + inspector.ListenPort + ", Ctrl+C stops.");

            bool stopping = false;
            Console.CancelKeyPress += (sender, e) => {
                e.Cancel = true;
                stopping = true;
            };
            while (!stopping) {
                // As the engine does, an exception out of Update is logged and the next frame goes on.
                try {
                    inspector.Update();
                }
                catch (Exception e) {
                    UnityEngine.Debug.LogError(e);
                }
                Thread.Sleep(16);
            }
            inspector.OnDestroy();
        }
    }
}
