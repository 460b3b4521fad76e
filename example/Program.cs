// The start: does the host's part and no more. It starts the server stand-in, points
// DRAVOTIX_SERVER and DRAVOTIX_DATA at it and at a data folder, builds the first scene
// ("Startup") when sceneLoaded says so, loads it and runs the frame loop, printing the log.
// HjInit's retry thread never ends, as written, so the program ends the process itself.
using System;
using System.IO;
using Dravotix.Stubs;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Dravotix.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            float seconds = args.Length > 0 ? float.Parse(args[0]) : 8f;
            StubServer server = StubServer.Start();
            Environment.SetEnvironmentVariable("DRAVOTIX_SERVER", server.BaseUrl);
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DRAVOTIX_DATA")))
                Environment.SetEnvironmentVariable("DRAVOTIX_DATA", Path.Combine(Path.GetTempPath(), "dravotix-example-data"));
            Console.WriteLine("server stand-in at " + server.BaseUrl + ", data in " + Application.persistentDataPath);

            SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (scene.name == "Startup") Scenes.BuildStartup();
                else Debug.Log("[host] scene " + scene.name + " is not built by the example");
            };
            SceneManager.LoadScene("Startup");
            EngineHost.RunSeconds(seconds);
            Console.WriteLine("login buttons shown: " + (GameObject.Find("Canvas/LoginButtons") != null));
            Environment.Exit(0);
            return 0;
        }
    }
}
