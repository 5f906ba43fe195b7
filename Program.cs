using System;
using System.Reflection;
using SoulstoneCoop;
using UnityEngine;

static class P
{
    static MethodInfo after = typeof(CoopCamera).GetMethod("After", BindingFlags.NonPublic | BindingFlags.Static);
    static MethodInfo before = typeof(CoopCamera).GetMethod("Before", BindingFlags.NonPublic | BindingFlags.Static);
    static PlayerCameraController ctl;
    static Camera cam;
    static void Frame(int n = 1) { for (int i = 0; i < n; i++) { Time.unscaledDeltaTime = 1/60f; Time.frameCount++; before.Invoke(null, null); after.Invoke(null, new object[] { ctl }); } }
    static Entity Hero(Vector3 at) { var e = new GameObject("hero").AddComponent<Entity>(); e.transform.position = at; GameManagerUtil.PlayerEntities.Add(e); return e; }
    static void Main()
    {
        var camGo = new GameObject("cam");
        cam = camGo.AddComponent<Camera>();
        ctl = camGo.AddComponent<PlayerCameraController>();
        ctl.Camera = cam;
        cam.fieldOfView = 40f;
        cam.transform.rotation = Quaternion.Euler(50f, 0f, 0f);
        var p1 = Hero(Vector3.zero);
        var p2 = Hero(new Vector3(1, 0, 0));
        ctl.Target = p1.transform;
        cam.transform.position = Vector3.zero - cam.transform.forward * 20f;

        // leash
        Plugin.SplitScreen.Value = false;
        Frame(200);
        Console.WriteLine($"zoom {CoopCamera.Zoom:0.000} cam {cam.transform.position} split {CoopSplitScreen.Split}");
        p2.transform.position = new Vector3(30, 0, 0);
        Frame(400);
        Console.WriteLine($"zoom {CoopCamera.Zoom:0.000} cam {cam.transform.position}");
        var vp = cam.WorldToViewportPoint(p2.transform.position); Console.WriteLine($"p2 vp {vp}");
        // walk p2 right until clipped
        for (int i = 0; i < 200; i++)
        {
            var m = CoopCamera.ClipMove(p2, Vector3.right);
            if (m.sqrMagnitude < 1e-6f) { Console.WriteLine($"clipped at x={p2.transform.position.x:0.00}"); break; }
            p2.transform.position += m * 0.2f; Frame();
        }
        Frame(300);
        vp = cam.WorldToViewportPoint(p2.transform.position); var vp1 = cam.WorldToViewportPoint(p1.transform.position);
        Console.WriteLine($"zoom {CoopCamera.Zoom:0.000} p1 vp {vp1} p2 vp {vp} diag move {CoopCamera.ClipMove(p2, new Vector3(1,0,1).normalized)} inward {CoopCamera.ClipMove(p2, Vector3.left)}");
        // forward
        for (int i = 0; i < 400; i++)
        {
            var m = CoopCamera.ClipMove(p2, Vector3.forward);
            if (m.sqrMagnitude < 1e-6f) { Console.WriteLine($"clipped fwd at z={p2.transform.position.z:0.00}"); break; }
            p2.transform.position += m * 0.2f; Frame();
        }
        Frame(300);
        vp = cam.WorldToViewportPoint(p2.transform.position); Console.WriteLine($"p2 vp {vp}");

        // split
        Console.WriteLine("--- split, dynamic voronoi");
        Plugin.SplitScreen.Value = true;
        p2.transform.position = new Vector3(3, 0, 0);
        Frame(300);
        Console.WriteLine($"zoom {CoopCamera.Zoom:0.000} split {CoopSplitScreen.Split} m {CoopCamera.ClipMove(p2, Vector3.right)}");
        for (int i = 0; i < 100 && !CoopSplitScreen.Split; i++) { p2.transform.position += Vector3.right * 0.2f; Frame(); }
        Console.WriteLine($"split at x={p2.transform.position.x:0.00}; p1 {CoopSplitScreen.WorldToScreen(p1, cam, p1.transform.position)} p2 {CoopSplitScreen.WorldToScreen(p2, cam, p2.transform.position)} main says p2 {cam.WorldToScreenPoint(p2.transform.position)}");
        p2.transform.position += new Vector3(20, 0, 5); Frame();
        Console.WriteLine($"far: p1 {CoopSplitScreen.WorldToScreen(p1, cam, p1.transform.position)} p2 {CoopSplitScreen.WorldToScreen(p2, cam, p2.transform.position)}");
        Console.WriteLine($"remap p2: {CoopSplitScreen.RemapToP2(p2.transform.position, out var sh, out var vw)} {sh} {vw} layer {CoopSplitScreen.LayerOfView(vw, null)}; remap p1: {CoopSplitScreen.RemapToP2(p1.transform.position, out sh, out vw)}");
        var ray = CoopSplitScreen.ScreenRay(p2, cam, (Vector2)CoopSplitScreen.WorldToScreen(p2, cam, p2.transform.position));
        new Plane(Vector3.up, Vector3.zero).Raycast(ray, out float d); Console.WriteLine($"ray hits {ray.GetPoint(d)} vs {p2.transform.position}");

        Console.WriteLine("--- fixed");
        Plugin.SplitStyle.Value = "Fixed";
        Frame();
        Console.WriteLine($"p1 {CoopSplitScreen.WorldToScreen(p1, cam, p1.transform.position)} p2 {CoopSplitScreen.WorldToScreen(p2, cam, p2.transform.position)} rect {cam.rect.x},{cam.rect.width}");
        p2.transform.position = new Vector3(1, 0, 0); Frame();
        Console.WriteLine($"joined {!CoopSplitScreen.Split} rect {cam.rect.x},{cam.rect.width} fov {cam.fieldOfView}");
        Console.WriteLine("--- dynamic, 4 players, blend");
        Plugin.SplitStyle.Value = "Dynamic"; Plugin.CameraManyPlayers.Value = "Dynamic"; Plugin.SplitInstant.Value = false;
        var p3 = Hero(new Vector3(0, 0, 30)); var p4 = Hero(new Vector3(1, 0, 31));
        p2.transform.position = new Vector3(2, 0, 0);
        Frame(200);
        Console.WriteLine($"split {CoopSplitScreen.Split}");
        foreach (var e in new[] { p1, p2, p3, p4 }) Console.WriteLine($"  {e.transform.position} -> {CoopSplitScreen.WorldToScreen(e, cam, e.transform.position)}");
        p2.transform.position = new Vector3(40, 0, 0); Frame(200);
        foreach (var e in new[] { p1, p2, p3, p4 }) Console.WriteLine($"  {e.transform.position} -> {CoopSplitScreen.WorldToScreen(e, cam, e.transform.position)}");
    }
}
