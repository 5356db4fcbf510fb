/*
 * Turns a truck's rear door parts into a hinged loading ramp and adds two wall panels whose
 * buttons open and close it. The motion is stored as a start fraction, an end fraction and a start
 * time. Each frame recomputes the open fraction from a clock, which is the shared Photon time in a
 * room, so every client gets the same pose from the same three values. Only the master client, or
 * a player who is not in a room, starts a motion and writes it to a room property. Other clients
 * send a request event and apply each property update they receive. Restore gives back the door
 * colliders that Initialize disabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace EvdaVan
{
    public sealed class ElephantRampController : MonoBehaviourPunCallbacks, IOnEventCallback
    {
        /// <summary>
        /// OnEvent ignores any event whose code differs from this one.
        /// </summary>
        private const byte RequestEvent = 169;
        /// <summary>
        /// Prefixes the room property key and must match the first entry of every request payload.
        /// </summary>
        private const string Protocol = "cyroria.elephanttruck.ramp.v2";
        public const float TravelSeconds = 3f;
        /// <summary>
        /// Found by reflection and may be null; Update reads it only when it is non-null and treats
        /// a positive value as input being blocked.
        /// </summary>
        private static readonly FieldInfo InputDisabled = typeof(PlayerController).GetField("InputDisableTimer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        public readonly List<Transform> Panels = new List<Transform>();
        public readonly List<Collider> PanelColliders = new List<Collider>();
        public readonly List<Transform> Buttons = new List<Transform>();
        private Material redLens;
        private Material greenLens;
        private AnimationCurve buttonPressCurve;
        /// <summary>
        /// Starts at -1, outside the 0..2 range of indicator states, so the first UpdateIndicators
        /// call always writes both lens colours.
        /// </summary>
        private int lastIndication = -1;
        /// <summary>
        /// Matches Buttons by index and holds each button's rest scale, which the press animation
        /// scales down.
        /// </summary>
        private readonly List<Vector3> buttonScales = new List<Vector3>();
        /// <summary>
        /// Matches oldEnabled by index, so Restore can put each collider back to the enabled state
        /// it had before.
        /// </summary>
        private readonly List<Collider> oldDoorColliders = new List<Collider>();
        private readonly List<bool> oldEnabled = new List<bool>();
        private ElephantTruckInstance owner;
        private Rigidbody body;
        /// <summary>
        /// from, target and started fully describe a motion; Evaluate derives OpenFraction and
        /// IsMoving from them and the clock.
        /// </summary>
        private float from;
        private float target;
        private float openAngle;
        private double started;
        private int nativeViewId;
        private string stateKey;
        private bool ready;
        private bool restored;
        public float OpenFraction { get; private set; }
        public bool IsMoving { get; private set; }
        /// <summary>
        /// Reports open only after the motion has finished and the fraction is within 0.001 of
        /// fully open.
        /// </summary>
        public bool IsOpen { get { return OpenFraction > 0.999f && !IsMoving; } }
        public bool CanOperate { get; private set; }
        public Transform Hinge { get; private set; }
        public BoxCollider RampCollider { get; private set; }
        public Mesh ShopButtonMesh { get; private set; }
        public Material ShopButtonMaterial { get; private set; }
        public bool UsesShopControls { get; private set; }
        /// <summary>
        /// In a room, PhotonNetwork.Time is shared by all clients, so a start time written by the
        /// master means the same moment everywhere.
        /// </summary>
        private static double Clock { get { return PhotonNetwork.InRoom ? PhotonNetwork.Time : Time.timeAsDouble; } }
        /// <summary>
        /// Outside a room the local game acts on its own; inside one, only the master client
        /// decides motions.
        /// </summary>
        private static bool Authority { get { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; } }

        internal void Initialize(ElephantTruckInstance instance, ElephantLandmarks landmarks, bool operable)
        {
            owner = instance;
            CanOperate = operable;
            openAngle = landmarks.rampOpenAngle;
            TruckScreenText screen = instance.GetComponentInChildren<TruckScreenText>(true);
            PhotonView screenView = screen ? screen.GetComponent<PhotonView>() : null;
            nativeViewId = screenView ? screenView.ViewID : 0;
            // Key for the shared room property, unique per context and screen view ID;
            // nativeViewId is 0 when no screen PhotonView exists.
            stateKey = Protocol + "." + instance.Context + "." + nativeViewId;

            GameObject hingeObject = new GameObject("Elephant loading ramp hinge");
            hingeObject.transform.SetParent(transform, false);
            Hinge = hingeObject.transform;
            Hinge.localPosition = landmarks.Rear;
            // Reparented with their world pose kept, so rotating the hinge swings the door parts
            // around the rear landmark.
            foreach (Transform part in instance.Rig.DoorParts) part.SetParent(Hinge, true);
            RampCollider = hingeObject.AddComponent<BoxCollider>();
            RampCollider.center = new Vector3(0f, landmarks.rampHeight * 0.5f, 0.025f);
            RampCollider.size = new Vector3(landmarks.rampWidth, landmarks.rampHeight, 0.14f);
            body = hingeObject.AddComponent<Rigidbody>();
            // Kinematic and gravity-free, so FixedUpdate alone drives its rotation through
            // MoveRotation.
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;

            if (instance.DoorSource)
            {
                // The original door colliders are switched off so they don't block the ramp, and
                // their earlier states are saved for Restore.
                foreach (Collider collider in instance.DoorSource.GetComponentsInChildren<Collider>(true))
                {
                    oldDoorColliders.Add(collider);
                    oldEnabled.Add(collider.enabled);
                    collider.enabled = false;
                }
            }
            // In the "menu" context no panels, lenses or button colliders exist, so the indicators
            // and aiming checks find nothing to act on.
            if (instance.Context != "menu") BuildPanels(landmarks);

            // ready must be set before the state is applied below, because Update, FixedUpdate and
            // the event handlers do nothing until it is true.
            ready = true;
            // Backdating the start by TravelSeconds puts a locked ramp at its end pose at once:
            // elapsed time is 3 s, so progress is 1 and OpenFraction is 0.
            if (!CanOperate) ApplyState(0f, 0f, Clock - TravelSeconds);
            else if (Authority) StartMotion(1f);
            else ReadRoomState();
            // Updates physics now so the reparented parts and the new colliders take effect before
            // the next simulation step.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Looks first for a shop ExtractionPoint that is loaded but belongs to no valid scene,
        /// then searches level prefabs; it throws if neither search finds one.
        /// </summary>
        private static ExtractionPoint ShopSource()
        {
            foreach (ExtractionPoint source in Resources.FindObjectsOfTypeAll<ExtractionPoint>())
            {
                if (source && !source.gameObject.scene.IsValid() && source.shopStation && source.shopButton) return source;
            }
            if (RunManager.instance)
            {
                List<Level> levels = new List<Level>();
                if (RunManager.instance.levels != null) levels.AddRange(RunManager.instance.levels);
                if (RunManager.instance.levelShop != null) levels.AddRange(RunManager.instance.levelShop);
                foreach (Level level in levels)
                {
                    if (!level) continue;
                    List<PrefabRef> references = new List<PrefabRef>();
                    if (level.ModulesExtraction1 != null) references.AddRange(level.ModulesExtraction1);
                    if (level.StartRooms != null) references.AddRange(level.StartRooms);
                    foreach (PrefabRef reference in references)
                    {
                        GameObject prefab = reference.Prefab;
                        if (!prefab) continue;
                        foreach (ExtractionPoint point in prefab.GetComponentsInChildren<ExtractionPoint>(true))
                        {
                            if (point.shopStation && point.shopButton) return point;
                        }
                    }
                }
            }
            throw new InvalidOperationException("Native shop button podium was not found");
        }

        /// <summary>
        /// Copies the local pose and shares the mesh and materials of source; the copy gets no
        /// renderer unless source has both a MeshFilter and a MeshRenderer.
        /// </summary>
        private static Transform CopyVisual(Transform source, Transform parent, string name)
        {
            GameObject visual = new GameObject(name);
            visual.transform.SetParent(parent, false);
            visual.transform.localPosition = source.localPosition;
            visual.transform.localRotation = source.localRotation;
            visual.transform.localScale = source.localScale;
            MeshFilter filter = source.GetComponent<MeshFilter>();
            MeshRenderer renderer = source.GetComponent<MeshRenderer>();
            if (filter && renderer)
            {
                visual.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer copy = visual.AddComponent<MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;
                copy.shadowCastingMode = renderer.shadowCastingMode;
                copy.receiveShadows = renderer.receiveShadows;
            }
            return visual.transform;
        }

        /// <summary>
        /// Copies only the box shape and physics material; the isTrigger flag and layer are left at
        /// their defaults.
        /// </summary>
        private static BoxCollider CopyBox(BoxCollider source, Transform destination)
        {
            BoxCollider copy = destination.gameObject.AddComponent<BoxCollider>();
            copy.center = source.center;
            copy.size = source.size;
            copy.sharedMaterial = source.sharedMaterial;
            return copy;
        }

        /// <summary>
        /// The material is added to the rig's OwnedMaterials list, which holds every finish built
        /// here.
        /// </summary>
        private Material PanelFinish(string name, Color color, float metallic)
        {
            Material finish = new Material(Shader.Find("Standard")) { name = name, color = color };
            finish.SetFloat("_Metallic", metallic);
            finish.SetFloat("_Glossiness", 0.32f);
            owner.Rig.OwnedMaterials.Add(finish);
            return finish;
        }

        /// <summary>
        /// Builds a collider-free decorative primitive. Cylinders are turned 90° about X so their
        /// axis points along the panel's local Z.
        /// </summary>
        private static void Detail(Transform panel, string name, PrimitiveType type, Vector3 position, Vector3 size, Material finish)
        {
            GameObject detail = GameObject.CreatePrimitive(type);
            detail.name = name;
            detail.transform.SetParent(panel, false);
            detail.transform.localPosition = position;
            if (type == PrimitiveType.Cylinder) detail.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            detail.transform.localScale = size;
            detail.GetComponent<Renderer>().sharedMaterial = finish;
            Collider collider = detail.GetComponent<Collider>();
            // Destroy takes effect at the end of the frame, so the collider is disabled first to
            // keep it out of raycasts until then.
            collider.enabled = false;
            UnityEngine.Object.Destroy(collider);
        }

        private void BuildPanels(ElephantLandmarks l)
        {
            ExtractionPoint source = ShopSource();
            Transform bezel = source.shopStation.Find("Extraction Point Side Button/Button Base");
            Transform sourceParent = source.shopButton.parent;
            // Both the bezel and the button's parent layout are needed below, so an unexpected
            // hierarchy stops the build instead of producing half a panel.
            if (!bezel || sourceParent.parent != source.shopStation) throw new InvalidOperationException("Native shop station hierarchy changed");
            ShopButtonMesh = source.shopButton.GetComponent<MeshFilter>().sharedMesh;
            ShopButtonMaterial = source.shopButton.GetComponent<MeshRenderer>().sharedMaterial;
            buttonPressCurve = source.buttonPressAnimationCurve;

            Material steel = PanelFinish("Ramp panel enamel", new Color(0.12f, 0.19f, 0.31f), 0.32f);
            Material rubber = PanelFinish("Ramp panel gasket", new Color(0.035f, 0.045f, 0.06f), 0.15f);
            Material bracket = PanelFinish("Ramp panel hardware", new Color(0.42f, 0.46f, 0.50f), 0.55f);
            redLens = PanelFinish("Closed LED", new Color(0.36f, 0.033f, 0.022f), 0.08f);
            greenLens = PanelFinish("Open LED", new Color(0.015f, 0.28f, 0.07f), 0.08f);
            // Without the emission keyword, the _EmissionColor values set by UpdateIndicators
            // would not light the lenses.
            redLens.EnableKeyword("_EMISSION");
            greenLens.EnableKeyword("_EMISSION");
            // Side 0 sits on the inside wall and side 1 on the outside wall; their X offsets
            // mirror each other at ±2.69, and the outside panel is turned 180° to face the other
            // way.
            for (int side = 0; side < 2; side++)
            {
                bool inside = side == 0;
                Transform panel = new GameObject(inside ? "Inside ramp wall panel" : "Outside ramp wall panel").transform;
                panel.SetParent(transform, false);
                panel.localPosition = l.Rear + new Vector3(inside ? -2.69f : 2.69f, inside ? 1.8f : 1.64f, inside ? 0.18f : -0.24f);
                panel.localRotation = Quaternion.Euler(0f, inside ? 0 : 180, 0f);
                Panels.Add(panel);

                Detail(panel, "Wall gasket", PrimitiveType.Cube, new Vector3(0f, 0f, 0.018f), new Vector3(0.63f, 0.53f, 0.046f), rubber);
                Detail(panel, "Panel face", PrimitiveType.Cube, new Vector3(0f, 0f, 0.060f), new Vector3(0.61f, 0.51f, 0.068f), steel);
                BoxCollider hit = panel.gameObject.AddComponent<BoxCollider>();
                hit.center = new Vector3(0f, 0f, 0.047f);
                hit.size = new Vector3(0.62f, 0.52f, 0.094f);
                for (int x = -1; x <= 1; x += 2)
                    for (int y = -1; y <= 1; y += 2)
                        Detail(panel, "Fastener", PrimitiveType.Cylinder, new Vector3(x * 0.272f, y * 0.220f, 0.095f), new Vector3(0.032f, 0.005f, 0.032f), bracket);

                Transform station = new GameObject("Ramp shop button").transform;
                station.SetParent(panel, false);
                station.localPosition = new Vector3(-0.078f, 0f, 0.093f);
                station.localRotation = Quaternion.Euler(90f, 0f, 0f);
                station.localScale = Vector3.one * 0.74f;
                Transform bezelCopy = CopyVisual(bezel, station, "Native button bezel");
                bezelCopy.localPosition = Vector3.zero;
                bezelCopy.localRotation = Quaternion.Euler(0f, 180f, 0f);
                Transform buttonCopy = CopyVisual(source.shopButton, station, "Native red shop button");
                Buttons.Add(buttonCopy);
                buttonScales.Add(buttonCopy.localScale);
                // The copied box on the station is what aiming and Accessible match against, and
                // its list index is the panel index.
                PanelColliders.Add(CopyBox(sourceParent.GetComponent<BoxCollider>(), station));

                Detail(panel, "Indicator inset", PrimitiveType.Cube, new Vector3(0.198f, 0f, 0.099f), new Vector3(0.166f, 0.37f, 0.025f), rubber);
                // Row i = 0 is the red closed lens at y = 0.092, and row i = 1 is the green open
                // lens at y = -0.092.
                for (int i = 0; i < 2; i++)
                {
                    float y = i == 0 ? 0.092f : -0.092f;
                    Detail(panel, "LED surround", PrimitiveType.Cylinder, new Vector3(0.198f, y, 0.115f), new Vector3(0.14f, 0.009f, 0.14f), bracket);
                    Detail(panel, "LED seal", PrimitiveType.Cylinder, new Vector3(0.198f, y, 0.126f), new Vector3(0.124f, 0.006f, 0.124f), rubber);
                    Detail(panel, i == 0 ? "Closed LED" : "Open LED", PrimitiveType.Sphere, new Vector3(0.198f, y, 0.132f), new Vector3(0.103f, 0.103f, 0.054f), i == 0 ? redLens : greenLens);
                }
                GameObject lightObject = new GameObject("Panel light");
                lightObject.transform.SetParent(panel, false);
                lightObject.transform.localPosition = new Vector3(0f, 0.19f, 0.48f);
                Light illumination = lightObject.AddComponent<Light>();
                illumination.type = LightType.Point;
                illumination.intensity = 0.85f;
                illumination.range = 0.85f;
                illumination.shadows = LightShadows.None;
            }
            UsesShopControls = true;
        }

        /// <summary>
        /// Both panels share the two lens materials, so one colour change updates both panels.
        /// State 0 (moving) darkens both lenses, 1 lights green and 2 lights red.
        /// </summary>
        private void UpdateIndicators()
        {
            if (!redLens || !greenLens) return;
            int state = IsMoving ? 0 : IsOpen ? 1 : 2;
            if (lastIndication == state) return;
            lastIndication = state;
            redLens.SetColor("_EmissionColor", state == 2 ? new Color(3.5f, 0.032f, 0.009f) : Color.black);
            greenLens.SetColor("_EmissionColor", state == 1 ? new Color(0.016f, 3.2f, 0.12f) : Color.black);
        }

        /// <summary>
        /// Returns true once the request has been acted on or sent; a client that is not the master
        /// only sends an event, so the ramp may not move yet.
        /// </summary>
        public bool TryUsePanel(int index)
        {
            if (!ready || !CanOperate || IsMoving || index < 0 || index >= Panels.Count) return false;
            PlayerAvatar local = PlayerAvatar.instance;
            if (!local || !local.localCamera || !Accessible(local.localCamera.GetOverrideTransform().position, index)) return false;
            // Toggles on the current destination: a target of 1 becomes 0 (close), and a target of
            // 0 becomes 1 (open).
            if (Authority) StartMotion(target < 0.5f ? 1 : 0);
            else PhotonNetwork.RaiseEvent(RequestEvent, new object[] { Protocol, nativeViewId, index }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
            return true;
        }

        /// <summary>
        /// Reachable means the button collider's centre is within 3.5 units of eye and the first
        /// solid collider along the ray is that button. Mask -5 clears only bit 2, so every layer
        /// but layer 2 is tested, and 0.1 is added to the length so the ray reaches the centre.
        /// </summary>
        private bool Accessible(Vector3 eye, int index)
        {
            Vector3 center = PanelColliders[index].bounds.center;
            Vector3 offset = center - eye;
            if (offset.magnitude > 3.5f) return false;
            if (!Physics.Raycast(eye, offset.normalized, out RaycastHit hit, offset.magnitude + 0.1f, -5, QueryTriggerInteraction.Ignore)) return false;
            return hit.collider == PanelColliders[index];
        }

        public void OnEvent(EventData ev)
        {
            // Only the master handles requests, and only while the ramp is at rest; a request that
            // arrives mid-motion is dropped.
            if (!ready || !CanOperate || !Authority || IsMoving || ev.Code != RequestEvent || !(ev.CustomData is object[] data)) return;
            // The payload must match the one TryUsePanel sends exactly: protocol string, this
            // truck's view ID and an int panel index.
            if (data.Length != 3 || !(data[0] is string protocol) || protocol != Protocol || !(data[1] is int id) || id != nativeViewId || !(data[2] is int index)) return;
            if (index < 0 || index >= Panels.Count) return;
            // The sender's reach is checked again on the master, from their avatar position raised
            // 1.2 units as an eye estimate; if none of the sender's avatars passes, nothing
            // happens.
            foreach (PlayerAvatar avatar in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>())
            {
                PhotonView view = avatar.GetComponent<PhotonView>();
                if (!view || view.OwnerActorNr != ev.Sender || !Accessible(avatar.transform.position + Vector3.up * 1.2f, index)) continue;
                StartMotion(target < 0.5f ? 1 : 0);
                return;
            }
        }

        /// <summary>
        /// The new motion starts from the current fraction. The master publishes it as float,
        /// float, double, the exact types ReadRoomState requires.
        /// </summary>
        private void StartMotion(float destination)
        {
            ApplyState(OpenFraction, destination, Clock);
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
            {
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { stateKey, new object[] { from, target, started } } });
            }
        }

        /// <summary>
        /// Both fractions are clamped to 0..1, so stored or requested values outside that range
        /// cannot overshoot the hinge.
        /// </summary>
        private void ApplyState(float initial, float destination, double time)
        {
            from = Mathf.Clamp01(initial);
            target = Mathf.Clamp01(destination);
            started = time;
            Evaluate();
        }

        /// <summary>
        /// Any stored value with the wrong shape or types is ignored, and the current state is left
        /// as it is.
        /// </summary>
        private void ReadRoomState()
        {
            if (!PhotonNetwork.InRoom || string.IsNullOrEmpty(stateKey)) return;
            object stored;
            if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(stateKey, out stored)) return;
            if (stored is object[] values && values.Length == 3 && values[0] is float initial && values[1] is float destination && values[2] is double time) ApplyState(initial, destination, time);
        }

        public override void OnRoomPropertiesUpdate(Hashtable changed)
        {
            if (ready && changed.ContainsKey(stateKey)) ReadRoomState();
        }

        /// <summary>
        /// Smoothstep easing: at 0.75 s, t = 0.25 and the curve gives 0.0625 × 2.5 = 0.156 of the
        /// way; at 1.5 s, t = 0.5 gives exactly halfway.
        /// </summary>
        private void Evaluate()
        {
            float time = Mathf.Clamp01((float)(Clock - started) / TravelSeconds);
            OpenFraction = Mathf.Lerp(from, target, time * time * (3f - 2f * time));
            // A zero-length motion, such as the locked-ramp state, never counts as moving.
            IsMoving = time < 1f && Mathf.Abs(target - from) > 0.0001f;
            UpdateIndicators();
        }

        private void Update()
        {
            if (!ready || restored) return;
            Evaluate();
            // The press animation runs at double speed and lasts 0.5 s. The curve value is clamped
            // to 0.5..1, so a button never drops below half its height.
            float pressTime = Mathf.Clamp01((float)(Clock - started) * 2f);
            float press = IsMoving && pressTime < 1f ? Mathf.Clamp(buttonPressCurve.Evaluate(pressTime), 0.5f, 1f) : 1f;
            for (int i = 0; i < Buttons.Count; i++)
            {
                Vector3 scale = buttonScales[i];
                scale.y *= press;
                Buttons[i].localScale = scale;
            }
            PlayerAvatar local = PlayerAvatar.instance;
            // && binds tighter than ||, so the reflected timer is read only when the field was
            // found.
            if (!local || !local.localCamera || !PlayerController.instance || GameDirector.instance.DisableInput || InputDisabled != null && (float)InputDisabled.GetValue(PlayerController.instance) > 0f) return;
            Transform aim = local.localCamera.GetOverrideTransform();
            // The same 3.5-unit reach and layer mask as Accessible, so a button that can be aimed
            // at can normally be used.
            if (!Physics.Raycast(aim.position, aim.forward, out RaycastHit hit, 3.5f, -5, QueryTriggerInteraction.Ignore)) return;
            int index = PanelColliders.IndexOf(hit.collider);
            if (index < 0) return;
            // The prompt comes from the same IsMoving and IsOpen values that drive the lenses.
            if (ItemInfoUI.instance) ItemInfoUI.instance.ItemInfoText(null, !CanOperate ? "RAMP LOCKED WHILE DRIVING" : IsMoving ? "RAMP MOVING" : IsOpen ? "PRESS BUTTON: CLOSE RAMP" : "PRESS BUTTON: OPEN RAMP", false);
            if (Aim.instance) Aim.instance.SetState(Aim.State.Interact);
            if (SemiFunc.InputDown(InputKey.Interact)) TryUsePanel(index);
        }

        /// <summary>
        /// Runs the evaluation again at physics rate so the kinematic body follows the same
        /// clock-based fraction.
        /// </summary>
        private void FixedUpdate()
        {
            if (!ready || restored || !body) return;
            Evaluate();
            // The hinge turns about the controller's local X axis; at OpenFraction 0.5 it sits at
            // half of openAngle.
            body.MoveRotation(transform.rotation * Quaternion.Euler(openAngle * OpenFraction, 0f, 0f));
        }

        /// <summary>
        /// Safe to call more than once. It stops all further updates and re-enables only the saved
        /// colliders that still exist.
        /// </summary>
        public void Restore()
        {
            if (restored) return;
            restored = true;
            for (int i = 0; i < oldDoorColliders.Count; i++)
                if (oldDoorColliders[i]) oldDoorColliders[i].enabled = oldEnabled[i];
        }

        /// <summary>
        /// Destroying the controller always puts the original door colliders back.
        /// </summary>
        private void OnDestroy() { Restore(); }
    }
}
