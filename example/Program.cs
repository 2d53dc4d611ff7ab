// The start: does the engine's part of loading a scene (the objects a scene file would hold, and the scene
// names a build lists), then runs the engine stand-in's player loop from the console.
using System;
using CyneDex.Presentation;
using UnityEngine;
using UnityEngine.SceneManagement;

static class Program
{
    static void Main(string[] args)
    {
        SceneManager.RegisterScene("ShipPreview", BuildShip);
        SceneManager.RegisterScene("HowToPlay", () => new GameObject("How to play studio").AddComponent<HowToPlayStudio>());
        SceneManager.RegisterScene("TimedRound", () => new GameObject("Timed round preview").AddComponent<TimedRoundPreview>());
        SceneManager.RegisterScene("PhotoStudio", () => new GameObject("Photo studio").AddComponent<MenuPhotoStudio>());
        SceneManager.StartWith(args.Length > 0 ? args[0] : "ShipPreview");
        StandInConsole.Run(Console.In);
    }

    // The ship: a preview camera behind the BLUE crew and six seats facing the table at the origin,
    // three at z<0 (BLUE) and three at z>0 (RED).
    static void BuildShip()
    {
        var ship = new GameObject("Ship");
        ship.SetActive(false);
        var controller = ship.AddComponent<ShipPreviewController>();
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 2.6f, -4.6f);
        camera.transform.LookAt(new Vector3(0f, 0.9f, 0f));
        controller.previewCamera = camera;
        controller.seats = new Transform[6];
        for (int i = 0; i < 6; i++)
        {
            float side = i < 3 ? -1f : 1f;
            var seat = new GameObject("Seat " + (i + 1)).transform;
            seat.position = new Vector3((i % 3 - 1) * 1.3f, 0f, side * 1.7f);
            seat.LookAt(new Vector3(seat.position.x, 0f, 0f));
            controller.seats[i] = seat;
        }
        ship.SetActive(true);
    }
}
