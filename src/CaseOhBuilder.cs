/*
 * Builds the ally from procedural meshes under one root and returns it, ready for networking. Each
 * MeshBuilder batch becomes one child object with a single material. The child names "Visual",
 * "Gun Arm", "Muzzle" and "Beam" are looked up by CaseOhAlly.Awake with Transform.Find, so
 * renaming them leaves those parts unused. The root also gets a PhotonView whose only observed
 * component is the ally script.
 */
using UnityEngine;

namespace KeysMonster;

/// <summary>Builds the little bubble-headed space ally and the networked script on one object.</summary>
internal static class CaseOhBuilder
{
    public static GameObject Build(Transform holder)
    {
        // worldPositionStays is false, so the root sits at the holder's origin.
        var root = new GameObject("CaseOh Ally");
        root.transform.SetParent(holder, false);

        var visualGo = new GameObject("Visual");
        var visual = visualGo.transform;
        visual.SetParent(root.transform, false);

        // body: the bulky down-stuffed spaceman silhouette
        var body = new MeshBuilder();
        body.Sphere(new Vector3(0, 0.98f, 0), new Vector3(0.56f, 0.52f, 0.5f), 20, 14);
        body.Sphere(new Vector3(0, 1.3f, 0), new Vector3(0.47f, 0.3f, 0.4f), 16, 10);
        body.Sphere(new Vector3(0, 1.7f, 0.02f), 0.3f, 18, 12);
        body.Cylinder(new Vector3(-0.21f, 0.62f, 0f), new Vector3(-0.21f, 0.12f, 0f), 0.18f, 0.155f, 12, true);
        body.Cylinder(new Vector3(0.21f, 0.62f, 0f), new Vector3(0.21f, 0.12f, 0f), 0.18f, 0.155f, 12, true);
        body.Sphere(new Vector3(-0.5f, 1.3f, 0), 0.145f, 10, 8);
        body.Sphere(new Vector3(0.5f, 1.3f, 0), 0.145f, 10, 8);
        body.Cylinder(new Vector3(-0.5f, 1.3f, 0), new Vector3(-0.68f, 0.86f, 0.1f), 0.125f, 0.105f, 10, true);
        // Coordinates are in metres above the root pivot at his feet; this batch is the white
        // suit: torso, helmet, legs and the resting arm.
        body.BuildObject("Suit", visual, Assets.SuitWhite);

        var grey = new MeshBuilder();
        grey.Box(new Vector3(-0.21f, 0.07f, 0.05f), new Vector3(0.32f, 0.14f, 0.44f));
        grey.Box(new Vector3(0.21f, 0.07f, 0.05f), new Vector3(0.32f, 0.14f, 0.44f));
        grey.Box(new Vector3(0f, 1.15f, -0.48f), new Vector3(0.58f, 0.68f, 0.26f));
        grey.Cylinder(new Vector3(-0.16f, 0.86f, -0.48f), new Vector3(-0.16f, 0.74f, -0.48f), 0.07f, 0.1f, 10, true);
        grey.Cylinder(new Vector3(0.16f, 0.86f, -0.48f), new Vector3(0.16f, 0.74f, -0.48f), 0.07f, 0.1f, 10, true);
        // waist belt
        grey.Cylinder(new Vector3(0f, 0.74f, 0f), new Vector3(0f, 0.81f, 0f), 0.525f, 0.535f, 20, true);
        // chest pack
        grey.Cylinder(new Vector3(0f, 1.44f, 0.01f), new Vector3(0f, 1.51f, 0.01f), 0.27f, 0.27f, 16, true);
        // glove on the resting arm
        grey.Sphere(new Vector3(-0.69f, 0.81f, 0.11f), 0.125f, 10, 8);
        // The grey batch holds the boots, backpack, thruster nozzles, belt, chest pack and resting
        // glove.
        grey.BuildObject("Suit Grey", visual, Assets.SuitGrey);

        var trim = new MeshBuilder();
        trim.Box(new Vector3(0.2f, 1.24f, 0.36f), new Vector3(0.17f, 0.12f, 0.08f));
        trim.Box(new Vector3(0f, 1.2f, -0.615f), new Vector3(0.42f, 0.08f, 0.02f));
        trim.Cylinder(new Vector3(-0.21f, 0.38f, 0f), new Vector3(-0.21f, 0.44f, 0f), 0.185f, 0.185f, 12, true);
        trim.Cylinder(new Vector3(0.21f, 0.38f, 0f), new Vector3(0.21f, 0.44f, 0f), 0.185f, 0.185f, 12, true);
        trim.BuildObject("Suit Trim", visual, Assets.SuitOrange);

        var visor = new MeshBuilder();
        visor.Sphere(new Vector3(0, 1.71f, 0.16f), new Vector3(0.235f, 0.19f, 0.17f), 16, 10);
        visor.BuildObject("Visor", visual, Assets.Visor);

        // back thrusters
        var thrusters = new MeshBuilder();
        thrusters.Sphere(new Vector3(-0.16f, 0.72f, -0.48f), new Vector3(0.075f, 0.05f, 0.075f), 10, 6);
        thrusters.Sphere(new Vector3(0.16f, 0.72f, -0.48f), new Vector3(0.075f, 0.05f, 0.075f), 10, 6);
        // Glowing parts neither cast nor receive shadows.
        NoShadows(thrusters.BuildObject("Thrusters", visual, Assets.GunGlow));

        // arm + ray gun
        var gunArmGo = new GameObject("Gun Arm");
        var gunArm = gunArmGo.transform;
        gunArm.SetParent(visual, false);
        // The shoulder point, with a local rotation equal to the rest pose Present returns the arm
        // to.
        gunArm.localPosition = new Vector3(0.5f, 1.3f, 0);
        gunArm.localRotation = Quaternion.Euler(38f, -8f, 0f);

        var sleeve = new MeshBuilder();
        sleeve.Cylinder(Vector3.zero, new Vector3(0, 0, 0.5f), 0.125f, 0.105f, 10, true);
        sleeve.BuildObject("Sleeve", gunArm, Assets.SuitWhite);
        var gloveMesh = new MeshBuilder();
        gloveMesh.Sphere(new Vector3(0, 0, 0.54f), 0.125f, 10, 8);
        gloveMesh.BuildObject("Glove", gunArm, Assets.SuitGrey);

        var gun = new MeshBuilder();
        // body, sight, barrel, muzzle
        gun.Box(new Vector3(0, 0.06f, 0.72f), new Vector3(0.1f, 0.17f, 0.3f));
        gun.Box(new Vector3(0, 0.17f, 0.68f), new Vector3(0.025f, 0.09f, 0.2f));
        gun.Cylinder(new Vector3(0, 0.08f, 0.85f), new Vector3(0, 0.08f, 1.12f), 0.045f, 0.035f, 10, true);
        gun.Cylinder(new Vector3(0, 0.08f, 1.12f), new Vector3(0, 0.08f, 1.17f), 0.03f, 0.1f, 12, true);
        gun.BuildObject("Ray Gun", gunArm, Assets.GunMetal);

        var gunGlow = new MeshBuilder();
        // glowing rings along the barrel and the tip
        gunGlow.Sphere(new Vector3(0, 0.08f, 0.93f), new Vector3(0.075f, 0.075f, 0.03f), 12, 6);
        gunGlow.Sphere(new Vector3(0, 0.08f, 1.02f), new Vector3(0.065f, 0.065f, 0.025f), 12, 6);
        gunGlow.Sphere(new Vector3(0, 0.08f, 1.18f), 0.04f, 10, 8);
        NoShadows(gunGlow.BuildObject("Ray Gun Glow", gunArm, Assets.GunGlow));

        // An empty marker at the barrel tip; the ally starts the beam, parents the light and plays
        // zap sounds there.
        var muzzleGo = new GameObject("Muzzle");
        muzzleGo.transform.SetParent(gunArm, false);
        muzzleGo.transform.localPosition = new Vector3(0, 0.08f, 1.2f);

        // beam: a unit cylinder oriented and scaled from the muzzle at runtime
        var beamMesh = new MeshBuilder();
        // Radius 1 and length 1 along +z from the origin, so Present can size the beam purely by
        // scale.
        beamMesh.Cylinder(Vector3.zero, new Vector3(0, 0, 1f), 1f, 1f, 10, true);
        // Parented to the root rather than the visual, so the visual's scale-in and spin do not
        // affect it; Present sets its world position and rotation directly.
        var beamGo = beamMesh.BuildObject("Beam", root.transform, Assets.Beam);
        NoShadows(beamGo);
        beamGo.SetActive(false);

        // Syncs unreliably and only on change, with fixed ownership. The manual observed list
        // holds only the ally, so OnPhotonSerializeView carries all synced state.
        var photon = root.AddComponent<Photon.Pun.PhotonView>();
        var ally = root.AddComponent<CaseOhAlly>();
        photon.Synchronization = Photon.Pun.ViewSynchronization.UnreliableOnChange;
        photon.OwnershipTransfer = Photon.Pun.OwnershipOption.Fixed;
        photon.observableSearch = Photon.Pun.PhotonView.ObservableSearch.Manual;
        photon.ObservedComponents = new System.Collections.Generic.List<Component> { ally };

        return root;
    }

    /// <summary>
    /// Does nothing when the object or its renderer is missing.
    /// </summary>
    private static void NoShadows(GameObject go)
    {
        var renderer = go ? go.GetComponent<Renderer>() : null;
        if (renderer)
        {
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
    }
}
