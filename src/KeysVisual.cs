/*
 * Builds and animates a key-shaped creature. Build creates a root under a mesh parent and fills a
 * Body child with either an imported mesh or procedural parts. It then adds this component, whose
 * Awake finds those parts by name. Each frame, Update turns the controller's state, stun flag and
 * target, plus the followed transform's motion, into body scale and pose, head yaw, jaw opening,
 * pupil offsets and an emissive glow. All of this motion is eased so it stays steady at any frame
 * rate.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KeysMonster
{
    public class KeysVisual : MonoBehaviour
    {
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Both are assigned from outside after Build returns; while null, Update treats the state
        /// as Spawn and tracks this object's own position.
        /// </summary>
        internal EnemyKeys controller;
        internal Transform follow;

        /// <summary>
        /// Any of these except body may stay null, and Update then skips the step that animates it.
        /// </summary>
        private Transform body, head, jaw, pupilL, pupilR;
        private Renderer[] glowRenderers;
        /// <summary>
        /// Rest positions are captured once in Awake; Update adds fresh offsets to them each frame,
        /// so nothing accumulates.
        /// </summary>
        private Vector3 jawRest, pupilRestL, pupilRestR, lastPosition;
        private bool hasLastPosition;
        /// <summary>
        /// speed is the smoothed horizontal speed of the followed transform; seed shifts Time.time
        /// so separate instances don't move in step.
        /// </summary>
        private float scale = 0.05f, speed, bopPhase, anger, jawOpen, headYaw, seed;
        private MaterialPropertyBlock block;

        /// <summary>
        /// The root's local rotation, scale and position invert meshParent's own, so the root's
        /// origin lands at the origin of meshParent's parent. Body must exist before AddComponent,
        /// because Awake runs inside that call and looks it up.
        /// </summary>
        internal static KeysVisual Build(Transform meshParent)
        {
            var rootGo = new GameObject("Keys Visual");
            var root = rootGo.transform;
            root.SetParent(meshParent, false);
            var parentScale = meshParent.localScale;
            root.localRotation = Quaternion.Inverse(meshParent.localRotation);
            root.localScale = new Vector3(1f / parentScale.x, 1f / parentScale.y, 1f / parentScale.z);
            root.localPosition = Vector3.Scale(root.localScale,
                Quaternion.Inverse(meshParent.localRotation) * (-meshParent.localPosition));

            var bodyGo = new GameObject("Body");
            bodyGo.transform.SetParent(root, false);
            var body = bodyGo.transform;

            // The imported mesh is used only when both mesh and material are loaded; it has no
            // Head, Jaw or pupil children, so only the body animates.
            if (Assets.KeyModelMesh != null && Assets.KeyModel != null)
            {
                var model = new GameObject("Model");
                model.transform.SetParent(body, false);
                model.AddComponent<MeshFilter>().sharedMesh = Assets.KeyModelMesh;
                model.AddComponent<MeshRenderer>().sharedMaterial = Assets.KeyModel;
            }
            else
            {
                BuildProceduralBody(body);
            }

            return rootGo.AddComponent<KeysVisual>();
        }

        /// <summary>
        /// The names Head, Jaw, Pupil L and Pupil R must match the strings Awake searches for.
        /// </summary>
        private static void BuildProceduralBody(Transform body)
        {
            // Shaft (handle end below origin with the ring)
            var shaft = new MeshBuilder();
            shaft.Cylinder(new Vector3(0, -0.49f, 0), new Vector3(0, 0.5f, 0), 0.06f, 0.1f, 12, true);
            shaft.Sphere(new Vector3(0, -0.49f, 0), 0.065f, 10, 8);
            shaft.Cylinder(new Vector3(0, 0.36f, 0), new Vector3(0, 0.42f, 0), 0.16f, 0.16f, 14, true);
            shaft.Cylinder(new Vector3(0, 0.46f, 0), new Vector3(0, 0.54f, 0), 0.2f, 0.2f, 14, true);
            shaft.Box(new Vector3(0.13f, -0.2f, 0), new Vector3(0.2f, 0.42f, 0.07f));
            shaft.Box(new Vector3(0.26f, -0.34f, 0), new Vector3(0.1f, 0.12f, 0.07f));
            shaft.Box(new Vector3(0.25f, -0.15f, 0), new Vector3(0.08f, 0.1f, 0.07f));
            shaft.Box(new Vector3(0.27f, -0.02f, 0), new Vector3(0.12f, 0.08f, 0.07f));
            shaft.Torus(new Vector3(0, 1.47f, 0), 0.075f, 0.03f, 14, 8, 1f);
            shaft.BuildObject("Shaft", body, Assets.Brass);

            // Head, translated up to the top of the shaft.
            var head = new GameObject("Head").transform;
            head.SetParent(body, false);
            head.localPosition = new Vector3(0, 0.95f, 0);
            // Every part under the head, including the jaw and pupils, is enlarged 1.6 times, and
            // so are the offsets Update applies to them.
            head.localScale = Vector3.one * 1.6f;

            // Bow ring
            var bow = new MeshBuilder();
            bow.Torus(Vector3.zero, 0.25f, 0.06f, 28, 10, 1f);
            bow.BuildObject("Bow", head, Assets.Brass);

            // Face plate
            var plate = new MeshBuilder();
            plate.Sphere(Vector3.zero, new Vector3(0.235f, 0.235f, 0.05f), 18, 8);
            plate.BuildObject("Face Plate", head, Assets.FacePlate);

            // Eyes
            var eyes = new MeshBuilder();
            eyes.Sphere(new Vector3(0.095f, 0.085f, 0.04f), new Vector3(0.07f, 0.06f, 0.04f), 12, 8);
            eyes.Sphere(new Vector3(-0.095f, 0.085f, 0.04f), new Vector3(0.07f, 0.06f, 0.04f), 12, 8);
            eyes.BuildObject("Eyes", head, Assets.EyeWhite);

            var pupilL = new MeshBuilder();
            pupilL.Sphere(Vector3.zero, new Vector3(0.03f, 0.034f, 0.02f), 10, 6);
            // Each pupil mesh is centred on its own origin and placed through localPosition, which
            // becomes the rest point that Awake records and Update offsets.
            pupilL.BuildObject("Pupil L", head, Assets.Pupil, new Vector3(-0.09f, 0.08f, 0.075f));
            var pupilR = new MeshBuilder();
            pupilR.Sphere(Vector3.zero, new Vector3(0.03f, 0.034f, 0.02f), 10, 6);
            pupilR.BuildObject("Pupil R", head, Assets.Pupil, new Vector3(0.09f, 0.08f, 0.075f));

            // Angry angled brows
            var brows = new MeshBuilder();
            // SetTRS applies to every later shape on this builder, so each brow box is added at
            // zero and placed by the matrix set just before it.
            brows.SetTRS(new Vector3(0.1f, 0.165f, 0.06f), Quaternion.Euler(0, 0, -14));
            brows.Box(Vector3.zero, new Vector3(0.13f, 0.028f, 0.04f));
            brows.SetTRS(new Vector3(-0.1f, 0.165f, 0.06f), Quaternion.Euler(0, 0, 14));
            brows.Box(Vector3.zero, new Vector3(0.13f, 0.028f, 0.04f));
            brows.BuildObject("Brows", head, Assets.BrassDark);

            // Mouth + jaw
            var mouth = new MeshBuilder();
            mouth.Box(new Vector3(0, -0.105f, 0.035f), new Vector3(0.25f, 0.17f, 0.02f));
            mouth.BuildObject("Mouth", head, Assets.Mouth);
            var upperTeeth = new MeshBuilder();
            upperTeeth.Box(new Vector3(0, -0.04f, 0.052f), new Vector3(0.23f, 0.045f, 0.025f));
            upperTeeth.BuildObject("Upper Teeth", head, Assets.Tooth);

            // The plate and lower teeth sit under a separate Jaw transform so they drop together,
            // while the mouth and upper teeth stay fixed on the head.
            var jaw = new GameObject("Jaw").transform;
            jaw.SetParent(head, false);
            jaw.localPosition = new Vector3(0, -0.09f, 0.02f);
            var plateBody = new MeshBuilder();
            plateBody.Box(new Vector3(0, -0.055f, 0.03f), new Vector3(0.27f, 0.07f, 0.05f));
            plateBody.BuildObject("Jaw Plate", jaw, Assets.BrassDark);
            var lowerTeeth = new MeshBuilder();
            lowerTeeth.Box(new Vector3(0, -0.005f, 0.05f), new Vector3(0.21f, 0.035f, 0.025f));
            lowerTeeth.BuildObject("Lower Teeth", jaw, Assets.Tooth);
        }

        /// <summary>
        /// Without a Body child the component disables itself, so Update never runs; only the pupil
        /// renderers are collected for the glow.
        /// </summary>
        private void Awake()
        {
            seed = Random.value * 100f;
            block = new MaterialPropertyBlock();
            body = transform.Find("Body");
            if (!body)
            {
                enabled = false;
                return;
            }

            var glows = new List<Renderer>();
            head = body.Find("Head");
            if (head)
            {
                jaw = head.Find("Jaw");
                pupilL = head.Find("Pupil L");
                pupilR = head.Find("Pupil R");
            }
            if (jaw) jawRest = jaw.localPosition;
            if (pupilL)
            {
                pupilRestL = pupilL.localPosition;
                var r = pupilL.GetComponent<Renderer>();
                if (r) glows.Add(r);
            }
            if (pupilR)
            {
                pupilRestR = pupilR.localPosition;
                var r = pupilR.GetComponent<Renderer>();
                if (r) glows.Add(r);
            }
            glowRenderers = glows.ToArray();
        }

        /// <summary>
        /// Runs after Awake and on every re-enable: the pop-in restarts from 0.05, and the old
        /// position is dropped so the first frame shows no speed spike.
        /// </summary>
        private void OnEnable()
        {
            scale = 0.05f;
            hasLastPosition = false;
            speed = 0f;
            if (body) body.localScale = Vector3.one * scale;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f || !body) return;
            float t = Time.time + seed;

            var state = controller ? controller.currentState : EnemyKeys.State.Spawn;
            bool stunned = controller && controller.IsStunnedVisual;
            bool alert = state == EnemyKeys.State.Notice || state == EnemyKeys.State.Chase ||
                         state == EnemyKeys.State.Attack;

            Vector3 pos = (follow ? follow : transform).position;
            if (hasLastPosition)
            {
                Vector3 step = pos - lastPosition;
                step.y = 0f;
                float inst = Mathf.Min(step.magnitude / dt, 12f);
                // Vertical motion is ignored and each sample is capped at 12. The weight 1 -
                // exp(-10 dt) is independent of frame rate: at 60 fps it is about 0.15 per frame.
                speed = Mathf.Lerp(speed, inst, 1f - Mathf.Exp(-10f * dt));
            }
            lastPosition = pos;
            hasLastPosition = true;

            // --- spawn / despawn growth
            float targetScale = state == EnemyKeys.State.Despawn ? 0f : 1f;
            // Growth runs at 2.2 per second and shrinking at 1.8, so from 0.05 the body reaches
            // full size in about 0.43 s.
            scale = Mathf.MoveTowards(scale, targetScale, dt * (targetScale > scale ? 2.2f : 1.8f));
            // The sine bulge is zero at scale 0 and 1 and peaks at 0.5, drawing the body at 0.62.
            // The 0.001 floor keeps the scale above zero once despawned.
            float popOvershoot = scale < 1f ? Mathf.Sin(scale * Mathf.PI) * 0.12f : 0f;
            body.localScale = Vector3.one * Mathf.Max(0.001f, scale + popOvershoot);

            // --- bopping: the whole point of the thing
            float movement = Mathf.Clamp01(speed / 1.5f);
            // Example: speed 0.75 gives a movement of 0.5 and, when not alert, a bopRate of 0.3.
            // The phase then advances about 4.5 rad/s and the bob amplitude is 0.086.
            float bopRate = alert ? 1f : movement * 0.6f;
            bopPhase += dt * Mathf.Lerp(2.4f, 9.5f, bopRate);

            float bob = Mathf.Sin(bopPhase) * Mathf.Lerp(0.05f, 0.17f, bopRate);
            float sway = Mathf.Sin(bopPhase * 0.5f) * Mathf.Lerp(2f, 7f, bopRate);
            float thrust = 0f, lean = Mathf.Lerp(0f, 7f, movement), lift = 0f;

            // Stun is checked first, so it overrides the Attack and Notice poses: the body sinks
            // and jitters on all three axes.
            if (stunned)
            {
                lift = -0.18f;
                bob = Mathf.Sin(t * 19f) * 0.02f;
                sway = Mathf.Sin(t * 16f) * 14f;
                lean = Mathf.Sin(t * 11f) * 9f;
            }
            else if (state == EnemyKeys.State.Attack)
            {
                // Only the positive half of the sine is kept, so each lunge is followed by a rest
                // of equal length.
                float lunge = Mathf.Max(0f, Mathf.Sin(t * 11f));
                thrust = lunge * 0.3f;
                lean = 6f + lunge * 20f;
            }
            else if (state == EnemyKeys.State.Notice)
            {
                lift = 0.12f;
                sway += Mathf.Sin(t * 31f) * 4f;
                lean = -6f;
            }

            // lift and bob move the body along local y, while thrust pushes it along local z.
            var bodyPos = new Vector3(0f, lift + bob, thrust);
            body.localPosition = Vector3.Lerp(body.localPosition, bodyPos, 1f - Mathf.Exp(-16f * dt));
            body.localRotation = Quaternion.Slerp(body.localRotation,
                Quaternion.Euler(lean, 0f, sway), 1f - Mathf.Exp(-12f * dt));

            // Anger ramps at 3 per second, reaching full glow about a third of a second after the
            // creature turns alert. It fades while stunned.
            anger = Mathf.MoveTowards(anger, alert && !stunned ? 1f : 0f, dt * 3f);

            // --- head tracks what the thing is upset about ------------------------------
            Vector3 lookDir = Vector3.forward;
            if (head)
            {
                float yaw = 0f;
                var target = controller ? controller.VisualTarget : null;
                if (target && alert && !stunned)
                {
                    // The point one unit above the target is converted into body space and made
                    // relative to the head's pivot; the head's own rotation is left out.
                    Vector3 local = body.InverseTransformPoint(target.transform.position + Vector3.up) -
                                    head.localPosition;
                    // A target within 0.1 units is ignored, which leaves the head straight and the
                    // pupils centred.
                    if (local.sqrMagnitude > 0.01f)
                    {
                        lookDir = local.normalized;
                        // z is floored at 0.05, so a target behind the head gives about ±90
                        // degrees instead of flipping; the clamp then limits the turn to 25.
                        yaw = Mathf.Clamp(Mathf.Atan2(local.x, Mathf.Max(0.05f, local.z)) * Mathf.Rad2Deg,
                            -25f, 25f);
                    }
                }
                headYaw = Mathf.Lerp(headYaw, yaw, 1f - Mathf.Exp(-9f * dt));
                head.localRotation = Quaternion.Euler(0f, headYaw, 0f);
            }

            // --- jaw: opening by state, idle twitch at rest
            if (jaw)
            {
                // Attack snaps between shut and open. Notice stays open unless the sine drops
                // below -0.2. Chase ranges from 0.5 to 1 and idle from 0.25 to 0.5.
                float openTarget;
                if (stunned) openTarget = 0.8f;
                else if (state == EnemyKeys.State.Attack)
                    openTarget = Mathf.Sin(t * 22f) > 0f ? 1f : 0f;
                else if (state == EnemyKeys.State.Notice)
                    openTarget = Mathf.Sin(t * 17f) > -0.2f ? 1f : 0.1f;
                else if (state == EnemyKeys.State.Chase)
                    openTarget = 0.5f + Mathf.Max(0f, Mathf.Sin(t * 9f)) * 0.5f;
                else
                    openTarget = 0.25f + Mathf.Max(0f, Mathf.Sin(t * 1.3f)) * 0.25f;

                // At rate 30 the jaw tracks almost instantly, so the Attack square wave still
                // reads as chomping; fully open lowers the jaw 0.07 in head space.
                jawOpen = Mathf.Lerp(jawOpen, openTarget, 1f - Mathf.Exp(-30f * dt));
                jaw.localPosition = jawRest + new Vector3(0f, -0.07f * jawOpen, 0f);
            }

            // --- eyes: track, or circle while stunned ------------------------------------
            var pupilOffset = new Vector2(Mathf.Clamp(lookDir.x, -1f, 1f) * 0.022f,
                Mathf.Clamp(lookDir.y, -1f, 1f) * 0.018f);
            // Pupils move at most 0.022 sideways and 0.018 vertically. While stunned they circle
            // at radius 0.022, with the right one mirrored so the eyes roll in opposite
            // directions.
            if (stunned)
                pupilOffset = new Vector2(Mathf.Cos(t * 14f), Mathf.Sin(t * 14f)) * 0.022f;
            if (pupilL)
                pupilL.localPosition = pupilRestL + (Vector3)pupilOffset;
            if (pupilR)
                pupilR.localPosition = pupilRestR + (Vector3)(stunned ? -pupilOffset : pupilOffset);

            // glow
            if (glowRenderers != null && glowRenderers.Length > 0)
            {
                float flicker = 0.85f + Mathf.Sin(t * 28f) * 0.15f;
                block.SetColor(EmissionId,
                    new Color(3.2f, 0.12f, 0.05f) * (anger * flicker));
                // The flicker swings between 0.7 and 1.0, and multiplying by anger turns the
                // emission black when calm. One shared property block changes emission without
                // making per-renderer material copies.
                for (int i = 0; i < glowRenderers.Length; i++)
                    if (glowRenderers[i]) glowRenderers[i].SetPropertyBlock(block);
            }
        }
    }
}
