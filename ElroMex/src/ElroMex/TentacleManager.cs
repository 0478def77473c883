/*
 * Grows animated LineRenderer tendrils around a character and lets them lash at nearby enemies
 * through hitboxes. SpawnWhip and AttachTarget each reuse an inactive pooled tentacle or build a
 * new one, then drive it with a coroutine that runs grow-in, active and retract phases on fixed
 * steps. During those phases, each Display call schedules a Burst WhipSegmentJob that writes into
 * that tentacle's own NativeArray. The next ApplyPositions completes the job, copies the points
 * into a shared static buffer and hands them to the renderer. WhipCooldown and HitReceivedTimer
 * belong to the manager: FixedUpdateMe decays them and every tentacle reads them. Native memory
 * and job handles are tracked in lists so OnDestroy can finish all jobs before freeing their
 * buffers.
 */
using ElroMex;
using ElroMex.Components;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Keyframe = UnityEngine.Keyframe;

namespace ElroMex
{
    /// <summary>
    /// Expects a Character somewhere under its parent, which Awake wires up as the owner. It
    /// registers with UpdateManager and uses only the fixed-update callback.
    /// </summary>
    public class TentacleManager : MonoBehaviour, UpdaterInterface
    {
        /// <summary>
        /// Inspector description of one whip that SpawnRoutine spawns on Awake. Fields map to
        /// SpawnWhip arguments: CurveIndex to mainCurve, SineIndex to index, Rotation to
        /// baseRotation, Length to tendrilLength.
        /// </summary>
        [Serializable]
        public struct TentacleData
        {
            public float Lifetime;
            public int SortOrder;
            /// <summary>
            /// Must be a valid index into m_TendrilCurves, because it selects
            /// NativeTendrilCurves[CurveIndex] when the job is scheduled.
            /// </summary>
            public int CurveIndex;
            /// <summary>
            /// Passed as index: its sign sets which way the curve bends, and index/3 shifts both
            /// the renderer sideways and the wave phase.
            /// </summary>
            public float SineIndex;
            public float Rotation;
            public float Length;
            public float ZOffset;
            /// <summary>
            /// Damage data fed to the tentacle's hitbox whenever a whip activates it.
            /// </summary>
            public HitboxManager.InternalFrameData AttackData;
            public bool UseSweepAnimation;
        }

        /// <summary>
        /// References to one pooled tentacle's components. Copying the struct copies only the
        /// references, so coroutines holding a copy act on the same objects.
        /// </summary>
        struct Tentacle
        {
            public GameObject GameObject;
            public HitboxManager HitboxManager;
            public HitboxFeeder Hitbox;
            public LineRenderer Renderer;
        }

        [SerializeField] private Material m_Material;
        [SerializeField] private Texture2D m_Texture;
        /// <summary>
        /// Shape curves for idle tendrils, converted to native arrays in Awake. SpawnWhip needs at
        /// least one, because NativeTendrilCurves stays null when this array is empty.
        /// </summary>
        [SerializeField] private AnimationCurve[] m_TendrilCurves;
        [SerializeField] private FMODAudioEvent m_WhipEvent;
        [SerializeField] private bool m_SpawnRiftOnAwake;
        [SerializeField] private TentacleData[] m_SpawnOnAwake;

        private Character m_Owner;
        private EntityManager m_Manager;

        /// <summary>
        /// Pool of tentacles. Entries are only ever added, and an inactive GameObject marks a free
        /// entry.
        /// </summary>
        private List<Tentacle> m_Tentacles = new List<Tentacle>(16);

        /// <summary>
        /// Shared by all tentacles of this manager. PrepareNextWhip sets it to 0.125 and
        /// FixedUpdateMe lowers it, so after any whip no tentacle's danger or damage handler reacts
        /// for 0.125 s.
        /// </summary>
        private float WhipCooldown { get; set; }

        /// <summary>
        /// Set to 1 when the owner is hit and lowered at 4 per second, so it reaches 0 after 0.25
        /// s. Jobs multiply the per-segment rotation by (1 - this), so the tentacles briefly run
        /// straight along their base rotation.
        /// </summary>
        private float HitReceivedTimer { get; set; }

        /// <summary>
        /// Set by ApplyPalette. While it is null, new tentacles take the owner's palette instead.
        /// </summary>
        private SpritePalette ActivePalette { get; set; }

        /// <summary>
        /// Init applies this to every newly created renderer, so SetColor also reaches tentacles
        /// created later.
        /// </summary>
        private Color DefaultColor { get; set; } = Color.white;

        /// <summary>
        /// Native arrays freed in OnDestroy. A whip's point buffer is removed from this list when
        /// its coroutine frees that buffer itself.
        /// </summary>
        private List<IDisposable> Disposables { get; } = new List<IDisposable>(16);

        /// <summary>
        /// Outstanding job handles. ApplyPositions removes a handle after completing it, and
        /// OnDestroy completes whatever remains.
        /// </summary>
        private List<JobHandle> JobHandles { get; } = new List<JobHandle>(16);

        /// <summary>
        /// Static, so the sweep animation arrays are allocated once for the whole run and shared by
        /// every instance.
        /// </summary>
        private static bool AnimationsLoaded { get; set; } = false;

        private List<NativeArray<Keyframe>> NativeTendrilCurves { get; set; }

        /// <summary>
        /// Shared by all instances. Its NativeArrays are passed read-only to every scheduled job.
        /// </summary>
        private static TentacleAnimation SweepAnimation = new TentacleAnimation();

        /// <summary>
        /// Scratch buffer shared by all tentacles. Its length of 96 is the segment count given to
        /// each job and must equal the per-tentacle point buffers. It is filled and passed to
        /// SetPositions in one main-thread step, so tentacles never read each other's points.
        /// </summary>
        private static readonly Vector3[] m_Points = new Vector3[96];

        /// <summary>
        /// When true, SpawnRoutine waits 0.25 s between consecutive spawns.
        /// </summary>
        [SerializeField] private bool m_StaggerSpawn = true;

        /// <summary>
        /// Yield instructions are cached and reused by every coroutine, so a wait never creates a
        /// new instance.
        /// </summary>
        private static YieldInstruction m_FixedYield = new WaitForFixedUpdate();

        private static YieldInstruction m_WhipSpawnDelay = new WaitForSeconds(0.25f);

        private void Awake()
        {
            // Only the first Awake of any instance fills the shared sweep data.
            if (!AnimationsLoaded)
            {
                AnimationsLoaded = true;
                // Points of every sweep frame, stored back to back. Indices records where each
                // frame starts, how many points it has and its scale.
                SweepAnimation.Points = new NativeArray<float2>(new float2[]
                {
                    new float2(0f, 0f),
                    new float2(0.01043357f, 0.03098102f),
                    new float2(0.01938277f, 0.05663126f),
                    new float2(0.03242471f, 0.08010677f),
                    new float2(0.03972821f, 0.1108858f),
                    new float2(0.04546667f, 0.1369697f),
                    new float2(0.04651003f, 0.1922676f),
                    new float2(0.04233662f, 0.2407837f),
                    new float2(0.03764151f, 0.2621725f),
                    new float2(0.03816318f, 0.3242522f),
                    new float2(0.05016267f, 0.3602487f),
                    new float2(0.06685638f, 0.3878977f),
                    new float2(0.08511509f, 0.4113732f),
                    new float2(0.1049389f, 0.4270236f),
                    new float2(0.1325878f, 0.4437173f),
                    new float2(0.1597151f, 0.4567592f),
                    new float2(0.1884074f, 0.4661494f),
                    new float2(0.2191864f, 0.4744962f),
                    new float2(0.3720381f, 0.4760613f),
                    new float2(0.3986437f, 0.4677145f),
                    new float2(0.4231626f, 0.4557159f),
                    new float2(0.4351612f, 0.4452823f),
                    new float2(0.4492465f, 0.4306753f),
                    new float2(0.4513332f, 0.418155f),
                    new float2(0.4492465f, 0.3821592f),
                    new float2(0.4414214f, 0.3623355f),
                    new float2(0.4289011f, 0.3482502f),
                    new float2(0.4153374f, 0.3367732f),
                    new float2(0.3856018f, 0.3232096f),
                    new float2(0.3537794f, 0.3122543f),
                    new float2(0f, 0f),
                    new float2(-0.00467143f, 0.01346999f),
                    new float2(0.003022608f, 0.02603692f),
                    new float2(0.001996731f, 0.05014494f),
                    new float2(-0.001337338f, 0.06245542f),
                    new float2(-0.007236123f, 0.07527883f),
                    new float2(-0.01262195f, 0.08502463f),
                    new float2(-0.01852071f, 0.09477042f),
                    new float2(-0.02621477f, 0.1009256f),
                    new float2(-0.03647349f, 0.110415f),
                    new float2(-0.0500663f, 0.1216996f),
                    new float2(-0.06365912f, 0.1283678f),
                    new float2(-0.07622605f, 0.134523f),
                    new float2(-0.09084476f, 0.1393959f),
                    new float2(-0.1021293f, 0.142217f),
                    new float2(-0.1123881f, 0.1473464f),
                    new float2(-0.1277762f, 0.1565793f),
                    new float2(-0.1313667f, 0.1647862f),
                    new float2(-0.128802f, 0.1755579f),
                    new float2(-0.1244421f, 0.1868425f),
                    new float2(-0.1164916f, 0.1978706f),
                    new float2(-0.1070023f, 0.2055647f),
                    new float2(-0.09571763f, 0.2132587f),
                    new float2(-0.08212483f, 0.2199269f),
                    new float2(-0.06750616f, 0.2253127f),
                    new float2(-0.0492969f, 0.230955f),
                    new float2(-0.03929463f, 0.2322374f),
                    new float2(-0.0218548f, 0.2345456f),
                    new float2(0.04559633f, 0.2358279f),
                    new float2(0.06406204f, 0.2332633f),
                    new float2(0.07970659f, 0.230955f),
                    new float2(0.104584f, 0.2222351f),
                    new float2(0.1243321f, 0.2163364f),
                    new float2(0.1379249f, 0.2091552f),
                    new float2(0.1479272f, 0.2014612f),
                    new float2(0.1563906f, 0.1906895f),
                    new float2(0f, 0f),
                    new float2(-0.002743064f, 0.02337505f),
                    new float2(0.0192861f, 0.03349655f),
                    new float2(0.03536143f, 0.04689267f),
                    new float2(0.03476604f, 0.06534953f),
                    new float2(0.02702606f, 0.07725719f),
                    new float2(0.01482072f, 0.08529486f),
                    new float2(0.0052946f, 0.09154637f),
                    new float2(-0.01018535f, 0.09660713f),
                    new float2(-0.03221451f, 0.1007748f),
                    new float2(-0.05751828f, 0.106431f),
                    new float2(-0.08550126f, 0.1076217f),
                    new float2(-0.1105074f, 0.1114917f),
                    new float2(-0.1295596f, 0.1174455f),
                    new float2(-0.1533749f, 0.1269716f),
                    new float2(-0.1673664f, 0.1421539f),
                    new float2(-0.1724271f, 0.1564431f),
                    new float2(-0.1673664f, 0.1790677f),
                    new float2(-0.1572449f, 0.1915707f),
                    new float2(-0.1477188f, 0.2016922f),
                    new float2(-0.1322388f, 0.2144929f),
                    new float2(-0.1143773f, 0.2284844f),
                    new float2(-0.09651586f, 0.2380105f),
                    new float2(-0.08341743f, 0.2454528f),
                    new float2(-0.06644903f, 0.2520021f),
                    new float2(-0.05632751f, 0.2567651f),
                    new float2(-0.03697757f, 0.2567651f),
                    new float2(0f, 0f),
                    new float2(0.02006117f, 0.02568897f),
                    new float2(0.05670774f, 0.02899317f),
                    new float2(0.07983716f, 0.03349891f),
                    new float2(0.09816045f, 0.03950655f),
                    new float2(0.1146815f, 0.05001991f),
                    new float2(0.1254952f, 0.05873098f),
                    new float2(0.1266967f, 0.07435084f),
                    new float2(0.1167841f, 0.08366268f),
                    new float2(0.06601958f, 0.08486421f),
                    new float2(0.0558066f, 0.08095925f),
                    new float2(0.03898522f, 0.07344969f),
                    new float2(0.02186344f, 0.07044587f),
                    new float2(0.002038247f, 0.06624053f),
                    new float2(-0.01598466f, 0.06323671f),
                    new float2(-0.02920145f, 0.06263595f),
                    new float2(-0.04512169f, 0.06053328f),
                    new float2(-0.06825111f, 0.05873098f),
                    new float2(-0.131932f, 0.05752945f),
                    new float2(-0.152358f, 0.06113403f),
                    new float2(-0.1685786f, 0.06894396f),
                    new float2(-0.1775901f, 0.07915695f),
                    new float2(-0.1847993f, 0.08906956f),
                    new float2(-0.1872023f, 0.0965791f),
                    new float2(-0.1887042f, 0.1073929f),
                    new float2(0f, 0f),
                    new float2(0.05801931f, 0.0287299f),
                    new float2(0.1234888f, 0.0386787f),
                    new float2(0.1668142f, 0.04606007f),
                    new float2(0.2014746f, 0.05344144f),
                    new float2(0.2390232f, 0.06499488f),
                    new float2(0.2695115f, 0.07398088f),
                    new float2(0.2871626f, 0.08168319f),
                    new float2(0.3160462f, 0.09355755f),
                    new float2(0.3388321f, 0.1060738f),
                    new float2(0.3612972f, 0.1182691f),
                    new float2(0.3895389f, 0.1433015f),
                    new float2(0.402697f, 0.1596689f),
                    new float2(0.4091156f, 0.1779619f),
                    new float2(0.4052644f, 0.1917618f),
                    new float2(0.3956365f, 0.1985013f),
                    new float2(0.3789482f, 0.1972176f),
                    new float2(0f, 0f),
                    new float2(0.03846595f, 0.01831844f),
                    new float2(0.0661724f, 0.03519708f),
                    new float2(0.08432489f, 0.05143879f),
                    new float2(0.1059805f, 0.07468672f),
                    new float2(0.1228592f, 0.09697928f),
                    new float2(0.1343239f, 0.1199087f),
                    new float2(0.1426039f, 0.1441121f),
                    new float2(0.1400563f, 0.1686339f),
                    new float2(0.1282731f, 0.1925187f),
                    new float2(0.1027959f, 0.2065312f),
                    new float2(0.07477095f, 0.2116266f),
                    new float2(0.04929376f, 0.2106712f),
                    new float2(0.01776573f, 0.2004804f),
                    new float2(-0.006756054f, 0.1912449f),
                    new float2(-0.02522701f, 0.1842387f),
                    new float2(-0.04560878f, 0.1730924f),
                    new float2(-0.06025816f, 0.1619461f),
                    new float2(-0.0796845f, 0.1492075f),
                    new float2(0f, 0f),
                    new float2(0.02988737f, 0.01950807f),
                    new float2(0.06015367f, 0.03261305f),
                    new float2(0.08667569f, 0.05414269f),
                    new float2(0.1035249f, 0.06849579f),
                    new float2(0.1191262f, 0.08316091f),
                    new float2(0.130359f, 0.09595387f),
                    new float2(0.1415919f, 0.110619f),
                    new float2(0.1509526f, 0.1255961f),
                    new float2(0.1575051f, 0.1418214f),
                    new float2(0.1609374f, 0.1558625f),
                    new float2(0.1603133f, 0.2017299f),
                    new float2(0.1525127f, 0.2170191f),
                    new float2(0.143152f, 0.2263798f),
                    new float2(0.1319191f, 0.2344925f),
                    new float2(0.1153819f, 0.2407329f),
                    new float2(0.08917186f, 0.2394848f),
                    new float2(0.07045045f, 0.2344925f),
                    new float2(0.05828151f, 0.229188f),
                    new float2(0.0448645f, 0.2251317f),
                    new float2(0.02895128f, 0.2142109f),
                    new float2(0.01834248f, 0.2057862f),
                    new float2(0.008981774f, 0.1923692f),
                    new float2(0.004925459f, 0.1817604f),
                    new float2(0.002429259f, 0.1723997f),
                    new float2(0.002741294f, 0.1614789f),
                    new float2(0f, 0f),
                    new float2(0.00534713f, 0.03032404f),
                    new float2(0.02059026f, 0.05539053f),
                    new float2(0.03651087f, 0.07910206f),
                    new float2(0.04904412f, 0.09773255f),
                    new float2(0.06462598f, 0.1170405f),
                    new float2(0.08461142f, 0.1353323f),
                    new float2(0.1066293f, 0.1505754f),
                    new float2(0.1269535f, 0.1648023f),
                    new float2(0.1513425f, 0.1773356f),
                    new float2(0.1682793f, 0.1878364f),
                    new float2(0.1848774f, 0.1979985f),
                    new float2(0.1940233f, 0.2112092f),
                    new float2(0.2038466f, 0.2278073f),
                    new float2(0.2068952f, 0.2400018f),
                    new float2(0.207234f, 0.2657458f),
                    new float2(0.199443f, 0.284715f),
                    new float2(0.1882647f, 0.2979257f),
                    new float2(0.1723441f, 0.3097815f),
                    new float2(0.1625208f, 0.3162175f),
                    new float2(0.1455839f, 0.3223147f)
                },
                    Allocator.Persistent);

                // One int3 per frame: x is the first point, y is the point count, and z is a scale
                // factor EvaluateFrame applies to that frame. The 8 frames are contiguous:
                // 0+30=30, 30+36=66, and so on up to 180+21=201 points.
                SweepAnimation.Indices = new NativeArray<int3>(new int3[]
                    {
                    new int3(0, 30, 1),
                    new int3(30, 36, 2),
                    new int3(66, 27, 2),
                    new int3(93, 25, 2),
                    new int3(118, 17, 2),
                    new int3(135, 19, 2),
                    new int3(154, 26, 2),
                    new int3(180, 21, 2)
                }, Allocator.Persistent);

                // UpdateWhip advances sweep progress at 1/0.75 per second, so a full sweep takes
                // 0.75 s. HitboxActivationTime is a progress threshold, so the HURT hitbox fires
                // at 0.45 of the sweep, about 0.34 s in.
                SweepAnimation.Duration = 0.75f;
                SweepAnimation.HitboxActivationTime = 0.45f;
            }

            // The owner is found among the parent's children, so a Character must exist there
            // before this Awake runs.
            m_Owner = transform.parent.GetComponentInChildren<Character>();
            // Only the EntityManager is kept. Auto-seek uses it to read the Position of characters
            // it finds.
            m_Owner.GetEntity(out Entity _, out m_Manager);
            m_Owner.TentacleManager = this;
            // Any damage to the owner restarts HitReceivedTimer, which damps all of this manager's
            // tentacles.
            m_Owner.Hooks.OnReceivingDamage += OnReceivingDamageHook;
            // Curves must be converted before SpawnRoutine schedules its first job.
            InitNativeCurves();
            if (m_SpawnOnAwake != null && m_SpawnOnAwake.Length > 0)
            {
                // Spawning runs in a coroutine so it can wait between whips when staggering.
                StartCoroutine(SpawnRoutine());
            }
        }

        /// <summary>
        /// Copies each curve's keys, in order, into a persistent NativeArray so Burst jobs can
        /// evaluate them with EvaluateCurve. List index i matches the mainCurve index passed to
        /// SpawnWhip.
        /// </summary>
        void InitNativeCurves()
        {
            if (m_TendrilCurves == null || m_TendrilCurves.Length == 0)
            {
                return;
            }
            NativeTendrilCurves = new List<NativeArray<Keyframe>>(m_TendrilCurves.Length);
            for (int i = 0, imax = m_TendrilCurves.Length; i < imax; i++)
            {
                var curve = new NativeArray<Keyframe>(m_TendrilCurves[i].keys, Allocator.Persistent);
                NativeTendrilCurves.Add(curve);
                Disposables.Add(curve);
            }
        }

        /// <summary>
        /// The static sweep arrays are freed here rather than in OnDestroy, because other instances
        /// keep using them until the application quits.
        /// </summary>
        void OnApplicationQuit()
        {
            try
            {
                SweepAnimation.Points.Dispose();
                SweepAnimation.Indices.Dispose();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Order matters. Stopping coroutines prevents new jobs from being scheduled, and jobs must
        /// be completed before the arrays they write into are disposed.
        /// </summary>
        void OnDestroy()
        {
            StopAllCoroutines();
            for (int i = 0; i < JobHandles.Count; i++)
            {
                JobHandles[i].Complete();
            }
            for (int i = 0; i < Disposables.Count; i++)
            {
                Disposables[i].Dispose();
            }
        }

        /// <summary>
        /// Manager-level hook that only restarts the damping timer. Retaliation is handled by each
        /// tentacle's own hook inside SpawnWhip.
        /// </summary>
        void OnReceivingDamageHook(Character character, ref float t2)
        {
            HitReceivedTimer = 1.0f;
        }

        /// <summary>
        /// Recolors the live tentacles and stores the color so Init applies it to tentacles created
        /// later.
        /// </summary>
        public void SetColor(Color color)
        {
            for (int i = 0; i < m_Tentacles.Count; i++)
            {
                m_Tentacles[i].Renderer.startColor = color;
                m_Tentacles[i].Renderer.endColor = color;
            }
            DefaultColor = color;
        }

        /// <summary>
        /// The palette is stored so CreateNewTentacle gives it to new tentacles in preference to
        /// the owner's palette.
        /// </summary>
        public void ApplyPalette(SpritePalette palette)
        {
            ActivePalette = palette;
            for (int i = 0, imax = m_Tentacles.Count; i < imax; i++)
            {
                Character.ApplyPalette(m_Tentacles[i].Renderer, palette);
            }
        }

        /// <summary>
        /// Spawns three whips 0.25 s apart, using curve 0, sort order 7, length 6 and z offset 0.
        /// Their indices are 1, 0.25 and -1, with base rotations -25, 0 and 20 before facing is
        /// applied. The predicate ends each whip early once it returns false.
        /// </summary>
        public void SpawnDefensiveWhips(float duration, Predicate<Character> predicate = null)
        {
            // One attack setting shared by all three whips.
            var attackData = new HitboxManager.InternalFrameData
            {
                damage = 10f,
                strength = 1.0f,
                hitfxuid = 3,
            };
            StartCoroutine(Routine());
            // A local iterator, so the spacing between whips can use yield.
            IEnumerator Routine()
            {
                SpawnWhip(duration, 7, 0, 1f, -25f, 6f, attackData, 0.0f, predicate: predicate);
                yield return m_WhipSpawnDelay;
                SpawnWhip(duration, 7, 0, 0.25f, 0f, 6f, attackData, 0.0f, predicate: predicate);
                yield return m_WhipSpawnDelay;
                SpawnWhip(duration, 7, 0, -1.0f, 20f, 6f, attackData, 0.0f, predicate: predicate);
            }
        }

        /// <summary>
        /// Builds a tentacle on layer 14 at the manager's origin, with a LineRenderer and a child
        /// "hitbox" object carrying BoxCollider2D, HitboxManager and HitboxFeeder. It adds the
        /// tentacle to the pool, and the calling coroutine then activates it.
        /// </summary>
        private void CreateNewTentacle(out Tentacle tentacle)
        {
            var go = new GameObject("tentacle");
            go.transform.SetParent(transform);
            go.transform.localPosition = Vector3.zero;
            go.gameObject.layer = 14;
            var go1 = new GameObject("hitbox", typeof(BoxCollider2D));
            go1.transform.SetParent(go.transform, false);
            tentacle = new Tentacle
            {
                GameObject = go,
                Renderer = go.AddComponent<LineRenderer>(),
                HitboxManager = go1.AddComponent<HitboxManager>(),
                Hitbox = go1.AddComponent<HitboxFeeder>(),
            };
            // The hitbox takes the owner and the owner's team layer, so its hits count as the
            // owner's. It stays disabled until a whip feeds it.
            tentacle.Hitbox.Owner = m_Owner;
            tentacle.Hitbox.UpdateLayer(m_Owner.GetEntityData<Team>().Value);
            tentacle.Hitbox.Disable();
            Init(tentacle.Renderer);
            go.AddComponent<AssignNormalMap>();
            // The manager's palette, when set, takes precedence over the owner's palette.
            if (ActivePalette != null)
            {
                Character.ApplyPalette(tentacle.Renderer, ActivePalette);
            }
            else
            {
                Character.ApplyPalette(tentacle.Renderer, m_Owner.ActivePalette);
            }
            m_Tentacles.Add(tentacle);
        }

        /// <summary>
        /// Computes one tentacle's points into m_Positions by walking from the base. Each segment
        /// rotates the running direction and advances by length. Two alternatives can be blended
        /// in: a path aimed at the target, or the sweep animation.
        /// </summary>
        [BurstCompile]
        struct WhipSegmentJob : IJob
        {
            public NativeArray<float3> m_Positions;
            public float sineSeed;
            public Vector2 whipTargetPosition;
            public Vector2 whipTargetDirection;
            public int segments;
            public Vector2 direction;
            public Vector2 lastPosition;
            public Vector2 lastWhipPosition;
            public float step;
            public float length;
            public float visibility;
            public float facing;

            /// <summary>
            /// Keys of the selected tendril curve, read-only.
            /// </summary>
            [NativeDisableParallelForRestriction, ReadOnly]
            public NativeArray<Keyframe> mainCurve;

            /// <summary>
            /// Copied at schedule time, in the range 0 to 1.
            /// </summary>
            public float HitReceivedTimer;
            public Vector2 OwnerVelocity;
            /// <summary>
            /// whipInUse and whipProgress select a second path aimed at the target and set how much
            /// of it is blended in.
            /// </summary>
            public bool whipInUse;
            public float whipProgress;
            public float zOffset;
            public float index;

            public bool isUsingAnimation;

            [NativeDisableParallelForRestriction, ReadOnly]
            public NativeArray<float2> animationPoints;

            [NativeDisableParallelForRestriction, ReadOnly]
            public NativeArray<int3> animationIndices;

            public void Execute()
            {
                Vector2 targetDirection = whipTargetDirection;
                for (int i = 0; i < segments; i++)
                {
                    // norm runs from 0 up to (segments-1)/segments and never reaches 1. With 96
                    // segments the last value is 95/96.
                    float norm = (float)i / (float)segments;
                    // f2 raises the wave's frequency (π up to 3π) and its amplitude (3 up to 15,
                    // times norm) toward the tip.
                    float f2 = math.pow(norm, 2);
                    // Multiplying by facing mirrors the bend when the owner turns.
                    float curveResult = EvaluateCurve(mainCurve, norm) * facing;
                    // The rotation in degrees combines a travelling cosine wave with the curve's
                    // bend, signed by index. Everything is scaled by the visibility squared and
                    // damped completely while HitReceivedTimer is 1.
                    direction = VectorExtensions.Rotate(direction, (1f - HitReceivedTimer) * (visibility * visibility) * 
                        (math.cos((math.frac(sineSeed + norm) * (Mathf.PI * math.lerp(1f, 3f, f2))))
                        * (math.lerp(3f, 15f, f2) * norm) - math.sign(index) * step * curveResult));
                    // The velocity term accumulates along the chain, so outer segments lag further
                    // behind. At norm 0.5 with velocity (4,0), that step shifts x by -0.01.
                    lastPosition += direction * length + -OwnerVelocity * (0.005f * norm);

                    if (isUsingAnimation)
                    {
                        float t = 0f;
                        // The animation is sampled only during a whip. Otherwise t stays 0, so the
                        // Lerp below returns the idle curve point.
                        var p = whipInUse ? EvaluateAnimation(animationPoints, norm, length * segments, out t).xy : new float2(0f);
                        // Depth is 1 - 2·v²·norm, plus zOffset. With visibility 1 it runs from 1
                        // at the base toward -1 at the tip; with visibility 0.5 the tip only
                        // reaches 0.5.
                        m_Positions[i] = (Vector3)Vector2.Lerp(lastPosition, p, t) - Vector3.forward * (2 * (visibility * visibility * norm - 0.5f))
                            + new Vector3(0, 0, zOffset);
                    }
                    else
                    {
                        // Squaring eases the takeover. At whipProgress 0.5, only 25% of the whip
                        // path is blended in.
                        float p = whipProgress * whipProgress;
                        // whipTargetDirection is rotated again at every segment, so the whip path
                        // curls, and the sign of the original target x keeps the curl on one side.
                        // During a whip the turn per segment eases from 1.5 to 1 as p grows;
                        // otherwise it is -0.75.
                        whipTargetDirection = VectorExtensions.Rotate(whipTargetDirection, math.sign(targetDirection.x)
                            * (whipInUse ? math.lerp(1.5f, 1f, p) : -0.75f));
                        // The whip path starts at the local origin and advances one segment length
                        // per step.
                        lastWhipPosition += whipTargetDirection * length;
                        m_Positions[i] = (Vector3)Vector2.Lerp(lastPosition, lastWhipPosition, p) - Vector3.forward * (2 * (visibility * visibility * norm - 0.5f))
                            + new Vector3(0, 0, zOffset);
                    }
                }
            }

            /// <summary>
            /// Maps whipProgress to a blend of two animation frames, scaled to the tendril length.
            /// The blend output ramps the animation in and out over the idle pose.
            /// </summary>
            float3 EvaluateAnimation(NativeArray<float2> animation, float normalizedProgress, float tendrilLength, out float blend)
            {
                // Adds one frame-width of lead-in and lead-out. With 8 frames, precedingFrame is
                // 0.125, so currentTime runs from -0.125 at progress 0 to 1.125 at progress 1.
                float precedingFrame = 1f / animationIndices.Length;
                float currentTime = whipProgress * (1f + precedingFrame * 2f) - precedingFrame;
                // Squared ease-out over the frame range. For currentTime 0.5: 1 - 0.5² = 0.75,
                // times 7 gives cTime 5.25, so frames 5 and 6 are blended at 0.25.
                float cTime = (animationIndices.Length - 1) * (1f - math.pow(1f - math.frac(math.clamp(currentTime, 0f, 1f)), 2));
                float frameRemainder = math.frac(cTime);
                var aa = EvaluateFrame(animation, normalizedProgress, math.max(0, (int)math.floor(cTime)));
                var bb = EvaluateFrame(animation, normalizedProgress, math.min(animationIndices.Length - 1, (int)math.ceil(cTime)));
                // Before time 0, blend rises from 0 at -0.125 to 1 at 0, easing from the idle
                // curve into the animation.
                if (currentTime < 0f)
                {
                    blend = Mathf.InverseLerp(-precedingFrame, 0f, currentTime);
                }
                else if (currentTime >= (1f - precedingFrame * 2))
                {
                    // Over the last two frame-widths, blend falls from 1 at 0.75 to 0 at 1 and
                    // stays at 0 beyond, handing the pose back to the idle curve.
                    blend = Mathf.InverseLerp(1f, 1f - precedingFrame * 2f, currentTime);
                }
                else
                {
                    blend = 1f;
                }
                // During a whip, x is mirrored toward the target's side; otherwise it follows
                // facing. Both x and y are then scaled by the tendril length.
                float scaleMultiplier = whipInUse ? whipTargetPosition.x < 0f ? -1f : 1f : facing;
                return math.lerp(aa, bb, frameRemainder) * new float3(scaleMultiplier * tendrilLength, tendrilLength, 1f);
            }

            /// <summary>
            /// Interpolates linearly along one frame's points. Frame 0 has 30 points, so norm 0.5
            /// gives offset 14.5, which averages points 14 and 15 and then applies scale 1. Since
            /// norm is below 1, the ceiling index stays inside the frame.
            /// </summary>
            float3 EvaluateFrame(NativeArray<float2> animation, float normalizedProgress, int frame)
            {
                float frameOffset = normalizedProgress * (animationIndices[frame].y - 1);
                float rem = math.frac(frameOffset);
                var b = animation[animationIndices[frame].x + (int)math.floor(frameOffset)];
                var a = animation[animationIndices[frame].x + (int)math.ceil(frameOffset)];
                return new float3(math.lerp(b, a, rem) * animationIndices[frame].z, 0);
            }

            /// <summary>
            /// Branch-free curve sampling. For each key pair, a 0/1 mask keeps only the pair whose
            /// span (current.time, next.time] contains t. That pair adds a Hermite combination of
            /// its two values and tangents, with tangents scaled by the key spacing dt and basis
            /// terms h00 to h11 taken at t. The last key pairs with itself, which gives an empty
            /// span, and a t at or before the first key time yields 0.
            /// </summary>
            float EvaluateCurve(NativeArray<Keyframe> curve, float t)
            {
                float sum = 0f;
                for (int i = 0; i < curve.Length; i++)
                {
                    int next = math.clamp(i + 1, 0, curve.Length - 1);
                    var currentKey = curve[i];
                    var nextKey = curve[next];
                    int withinConstraint1 = math.select(0, 1, t > currentKey.time);
                    int withinConstraint2 = math.select(0, 1, t <= nextKey.time);
                    int withinConstraint = withinConstraint1 * withinConstraint2;
                    float dt = nextKey.time - currentKey.time;
                    float m0 = currentKey.outTangent * dt;
                    float m1 = nextKey.inTangent * dt;
                    float t2 = t * t;
                    float t3 = t2 * t;
                    float h00 = 2.0f * t3 - 3.0f * t2 + 1.0f;
                    float h10 = t3 - 2.0f * t2 + t;
                    float h01 = t3 - t2;
                    float h11 = -2.0f * t3 + 3.0f * t2;
                    sum += (h00 * currentKey.value + h10 * m0 + h01 * m1 + h11 * nextKey.value) * withinConstraint;
                }
                return sum;
            }
        }

        /// <summary>
        /// Holds the shared sweep data. It is a class, so the static instance's fields are assigned
        /// in place.
        /// </summary>
        private class TentacleAnimation
        {
            [ReadOnly, NativeDisableParallelForRestriction]
            public NativeArray<float2> Points;

            [ReadOnly, NativeDisableParallelForRestriction]
            public NativeArray<int3> Indices;

            /// <summary>
            /// A whipProgress threshold between 0 and 1, not a time in seconds.
            /// </summary>
            public float HitboxActivationTime;
            public float Duration;
        }

        /// <summary>
        /// Reaches a tentacle toward target and calls OnConnect once it is fully extended. It then
        /// pulses for 1.92 s, retracts and returns the tentacle to the pool.
        /// </summary>
        public void AttachTarget(Transform target, int sortingOrder, Action OnConnect)
        {
            for (int i = 0, imax = m_Tentacles.Count; i < imax; i++)
            {
                // CustomAttach activates the tentacle before its first yield, so a second call in
                // the same frame picks a different one.
                if (!m_Tentacles[i].GameObject.activeSelf)
                {
                    m_Tentacles[i].Renderer.sortingOrder = sortingOrder;
                    StartCoroutine(CustomAttach(m_Tentacles[i]));
                    return;
                }
            }
            CreateNewTentacle(out var newTentacle);
            newTentacle.Renderer.sortingOrder = sortingOrder;
            StartCoroutine(CustomAttach(newTentacle));

            IEnumerator CustomAttach(Tentacle tentacle)
            {
                var renderer = tentacle.Renderer;
                var curve = renderer.widthCurve;
                // Times are set later. The next assignment gives all three keys value 1, so the
                // tentacle extends at uniform width.
                var keys = new[]{
                    new Keyframe(0f, 0.125f),
                    new Keyframe(0f, 0.334f),
                    new Keyframe(0f, 0.125f)
                };
                float timer = 0.0f;
                // The target is sampled once, one unit below it, and is not followed afterwards.
                Vector2 theirPosition = (Vector2)target.position + Vector2.down;
                keys[0].value = keys[1].value = keys[2].value = 1f;
                curve.keys = keys;
                renderer.widthCurve = curve;
                renderer.widthMultiplier = 1f;
                renderer.gameObject.SetActive(true);
                // Extension is drawn at one eighth of the width.
                renderer.widthMultiplier = 0.125f;
                while (timer < 1f)
                {
                    // Progress climbs at 8 per second, reaching full extension in about 0.125 s.
                    Display(Mathf.Min((timer += Time.deltaTime * 8f), 1f));
                    yield return null;
                }
                renderer.widthMultiplier = 1f;
                OnConnect();
                timer = 0f;
                keys[0].value = 0.125f;
                keys[1].value = 0.334f;
                keys[2].value = 0.125f;
                // Pulse phase: timer*2%1 moves the narrow-wide-narrow keys (0.125, 0.334, 0.125)
                // from the far end toward the base twice per second. Over 1.92 s that is about 3.8
                // passes.
                while (timer < 1.92f)
                {
                    Display(1f);
                    keys[0].time = 1f - (timer * 2 % 1);
                    keys[1].time = 1 - ((timer * 2 % 1) + 0.1f);
                    keys[2].time = 1 - ((timer * 2 % 1) + 0.2f);
                    curve.keys = keys;
                    renderer.widthCurve = curve;

                    timer += Time.deltaTime;
                    yield return null;
                }
                // Resetting the middle key flattens the bulge. Progress then falls from 1 at 8 per
                // second.
                timer = 1f;
                keys[1].value = 0.125f;
                curve.keys = keys;
                renderer.widthCurve = curve;
                while (timer > 0.0f)
                {
                    Display(Mathf.Max(0f, timer -= Time.deltaTime * 8f));
                    yield return null;
                }
                // Deactivating the object frees the tentacle for reuse.
                renderer.gameObject.SetActive(false);

                // Rebuilds every point each frame from the owner's current position and facing.
                void Display(float progress)
                {
                    // The base sits one unit in front of the owner, along its facing.
                    Vector2 targetPosition = (Vector2)transform.position + m_Owner.Facing.Value * Vector2.right;
                    float distance = Vector2.Distance(targetPosition, theirPosition) + 1f;
                    Vector2 targetDirection = (theirPosition - targetPosition).normalized;
                    Vector2 rightDir = VectorExtensions.Rotate(targetDirection, 90f);
                    // Four points per unit. A distance of 3.3 gives 13 segments with a remainder
                    // of 0.2.
                    int segments = Mathf.FloorToInt(distance * 4f);
                    float segmentRem = (distance * 4f) - segments;
                    // Squaring progress eases the motion.
                    progress *= progress;
                    var texScale = renderer.sharedMaterial.mainTextureScale;
                    // The texture flips with horizontal direction. Init gave each renderer its own
                    // material copy, so the flip does not affect other tentacles.
                    texScale.y = math.sign(targetDirection.x);
                    renderer.sharedMaterial.mainTextureScale = texScale;
                    renderer.positionCount = segments + 1;
                    int i = 0;
                    // Each point lies i/4 units along the direction, scaled by progress, plus a
                    // sideways wobble scaled by (1 - progress) that vanishes at full extension.
                    // Depth goes from 1 at the base to 1 - 2·progress at the end.
                    for (; i < segments; i++)
                    {
                        renderer.SetPosition(i, (Vector3)((i / 4f) * progress * targetDirection
                            + rightDir * (math.cos(math.sin(-Time.time * 5) * 10 * ((i / 4f) / distance)) * (1f - progress))) -
                            Vector3.forward * (2 * ((float)i * progress / segments - 0.5f)));
                    }
                    // The last point is pulled back by (1 - remainder)/4. With 13 segments and
                    // remainder 0.2, it lands at (13 - 0.8)/4 = 3.05 units at full progress.
                    renderer.SetPosition(i, (Vector3)((i / 4f - (1f - segmentRem) / 4f) * progress * targetDirection) -
                        Vector3.forward * (2 * ((float)i * progress / segments - 0.5f)));
                }
            }
        }

        /// <summary>
        /// Lifetime is in seconds, counted down once per UpdateWhip fixed step. useSweep selects
        /// the sweep animation instead of the curling whip path, and the predicate ends the whip
        /// early when it returns false. An inactive pooled tentacle is reused if one exists.
        /// </summary>
        public void SpawnWhip(float lifetime, int sortingOrder, int mainCurve, float index, float baseRotation, float tendrilLength,
            HitboxManager.InternalFrameData attackData, float zOffset, bool useSweep = false, Predicate<Character> predicate = null)
        {
            // A null predicate is replaced with one that always returns true, so the loops can
            // call Invoke unconditionally.
            if (predicate == null)
            {
                predicate = (character) => true;
            }
            for (int i = 0; i < m_Tentacles.Count; i++)
            {
                if (!m_Tentacles[i].GameObject.activeSelf)
                {
                    m_Tentacles[i].Renderer.sortingOrder = sortingOrder;
                    StartCoroutine(CustomCurve(m_Tentacles[i]));
                    return;
                }
            }
            CreateNewTentacle(out var newTentacle);
            newTentacle.Renderer.sortingOrder = sortingOrder;
            StartCoroutine(CustomCurve(newTentacle));

            IEnumerator CustomCurve(Tentacle tentacle)
            {
                float whipProgress = 0f;
                float lastWhipUsed = 0f;
                // A random phase offset of 0 to 59 fixed steps, so tentacles spawned together do
                // not wave in unison.
                float sineOffset = Time.fixedDeltaTime * UnityEngine.Random.Range(0, 60);
                Vector2 whipTarget = Vector2.zero;
                bool whipInUse = false;
                bool whipReady = false;
                // Reaction radius, squared. Length 6 gives 49, which reacts to sources within 7
                // units.
                float tendrilLengthSq = math.pow(tendrilLength + 1f, 2f);
                var renderer = tentacle.Renderer;
                var curve = renderer.widthCurve;
                var keys = new[]{
                    new Keyframe(0f, 0.334f),
                    new Keyframe(0.75f, 0.125f),
                    new Keyframe(1f, 0.125f * 0.49f)
                };
                float step = 0.0f;
                // Captured here and refreshed from the owner by each UpdateWhip.
                float facing = m_Owner.Facing.Value;
                curve.keys = keys;
                renderer.widthCurve = curve;
                renderer.widthMultiplier = 1f;
                // Activated before the first yield, so a pool search later in the same frame skips
                // this tentacle.
                renderer.gameObject.SetActive(true);
                // A default handle: completing it does nothing. Because nativePoints is cleared,
                // the first ApplyPositions draws every point at the origin.
                var job = new JobHandle();
                // Each whip gets its own point buffer. It is registered in Disposables so
                // OnDestroy frees it if this coroutine is stopped before its own cleanup.
                var nativePoints = new NativeArray<float3>(m_Points.Length, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                Disposables.Add(nativePoints);
                // With HideOutOfCombat, visibility follows 1 - Progress instead of the step timer,
                // with a floor of 0.1.
                bool hasHideOutOfCombat = m_Owner.HasEntityData<HideOutOfCombat>();
                if (hasHideOutOfCombat)
                {
                    var l = 1f - m_Owner.GetEntityData<HideOutOfCombat>().Progress;
                    // Here Display schedules first and ApplyPositions draws the result after two
                    // fixed steps.
                    while (m_Owner.Health > 0.0f && l < 1f && predicate.Invoke(m_Owner))
                    {
                        Display(math.max(0.1f, l), tendrilLength);
                        yield return m_FixedYield;
                        yield return m_FixedYield;
                        ApplyPositions();
                        l = 1f - m_Owner.GetEntityData<HideOutOfCombat>().Progress;
                    }
                }
                else
                {
                    // Otherwise step rises by 6·fixedDeltaTime per loop, and each loop spans two
                    // fixed steps. At 0.02 that is 0.12 per loop, so grow-in takes 8 loops, about
                    // 0.32 s.
                    while (m_Owner.Health > 0.0f && (step += Time.fixedDeltaTime * 6f) < 1f && predicate.Invoke(m_Owner))
                    {
                        ApplyPositions();
                        Display(step, tendrilLength);
                        yield return m_FixedYield;
                        yield return m_FixedYield;
                    }
                }
                // The hooks are attached only for the active phase and detached after it, so they
                // never fire during grow-in or retract.
                step = 0.0f;
                whipReady = true;
                m_Owner.Hooks.OnIncomingDanger += OnIncomingDanger;
                m_Owner.Hooks.OnReceivingDamage += OnReceivingDamageHook;
                ApplyPositions();
                // lifetime drops by fixedDeltaTime in every UpdateWhip. Owner death or a false
                // predicate also ends the phase.
                while (m_Owner.Health > 0.0f && lifetime > 0f && predicate.Invoke(m_Owner))
                {
                    // Each loop draws once and runs up to four fixed steps. A facing change
                    // restarts the loop for an immediate redraw, and an active whip redraws every
                    // two steps instead of four.
                    var lastFacing = m_Owner.Facing.Value;
                    ApplyPositions();
                    float visibility = hasHideOutOfCombat ? math.max(0.1f, 1f - m_Owner.GetEntityData<HideOutOfCombat>().Progress) : 1f;
                    UpdateWhip();
                    Display(visibility, tendrilLength);
                    yield return m_FixedYield;
                    if (lastFacing != m_Owner.Facing.Value)
                        continue;
                    UpdateWhip();
                    yield return m_FixedYield;
                    if (whipInUse || lastFacing != m_Owner.Facing.Value)
                        continue;
                    UpdateWhip();
                    yield return m_FixedYield;
                    if (lastFacing != m_Owner.Facing.Value)
                        continue;
                    UpdateWhip();
                    yield return m_FixedYield;
                }
                // Retract starts from full visibility. Clearing the whip state drops the target
                // path.
                step = 1f;
                whipReady = false;
                whipInUse = false;
                whipProgress = 0f;
                m_Owner.Hooks.OnIncomingDanger -= OnIncomingDanger;
                m_Owner.Hooks.OnReceivingDamage -= OnReceivingDamageHook;
                ApplyPositions();
                if (hasHideOutOfCombat)
                {
                    var l = 1f - m_Owner.GetEntityData<HideOutOfCombat>().Progress;
                    // step falls by 3·fixedDeltaTime per loop over three fixed steps. At 0.02 that
                    // is 16 loops, about 0.96 s. Here it also stops once HideOutOfCombat hides the
                    // tentacle.
                    while ((step -= Time.fixedDeltaTime * 3f) > 0f && l > 0f)
                    {
                        Display(math.min(l, step), tendrilLength);
                        yield return m_FixedYield;
                        yield return m_FixedYield;
                        yield return m_FixedYield;
                        l = 1f - m_Owner.GetEntityData<HideOutOfCombat>().Progress;
                        ApplyPositions();
                    }
                }
                else
                {
                    while ((step -= Time.fixedDeltaTime * 3f) > 0.0f)
                    {
                        ApplyPositions();
                        Display(step, tendrilLength);
                        yield return m_FixedYield;
                        yield return m_FixedYield;
                        yield return m_FixedYield;
                    }
                }
                // The object is deactivated first. ApplyPositions then completes the last job
                // writing nativePoints, and the buffer leaves Disposables so OnDestroy cannot
                // dispose it twice.
                renderer.gameObject.SetActive(false);
                ApplyPositions();
                Disposables.Remove(nativePoints);
                nativePoints.Dispose();

                // Reacts only when the tentacle is ready, the shared cooldown has expired, no whip
                // is running, whipProgress has fallen back to 0, and the source is inside the
                // radius. A projectile is measured from its own position; any other hitbox is
                // measured from its owner.
                void OnIncomingDanger(HitboxFeeder.ContactData dangerData)
                {
                    if (!whipReady || WhipCooldown > 0f || whipInUse || whipProgress > 0f || dangerData.TheirHitbox.Owner == null)
                        return;
                    var sqd = dangerData.TheirHitbox.IsProjectile ? (Vector2)dangerData.TheirHitbox.Projectile.transform.position : (Vector2)dangerData.TheirHitbox.Owner.Transform.position;
                    if (math.distancesq((float2)(Vector2)tentacle.GameObject.transform.position, (float2)sqd) >= tendrilLengthSq)
                        return;
                    PrepareNextWhip(sqd);
                }
                // Applies the same gate to hits on the owner and strikes back at the attacker's
                // position.
                void OnReceivingDamageHook(Character perpetrator, ref float f)
                {
                    if (!whipReady || WhipCooldown > 0 || whipInUse || whipProgress > 0f || perpetrator == null || math.distancesq(tentacle.GameObject.transform.position, perpetrator.Transform.position) >= tendrilLengthSq)
                        return;
                    PrepareNextWhip(perpetrator.Transform.position);
                }
                // Starts a whip: it sets the shared cooldown, fixes the target and restarts the
                // auto-seek timer. Clearing hits lets the new swing strike characters hit by the
                // previous one.
                void PrepareNextWhip(Vector2 targetPosition)
                {
                    WhipCooldown = 0.125f;
                    whipTarget = targetPosition;
                    whipInUse = true;
                    lastWhipUsed = 0f;
                    tentacle.HitboxManager.ClearHits();
                }
                // Moves the hitbox onto the target and feeds it this whip's attack data and sound.
                // Each call takes a fresh unique projectile id.
                void ActivateWhipHitbox(Vector2 size, HitboxManager.HitboxType type)
                {
                    tentacle.Hitbox.transform.position = whipTarget;
                    tentacle.Hitbox.Feed(
                        size, Vector2.zero, 
                        Projectile.GetUniqueProjectileId(), 
                        Projectile.ProjectileAnimID,
                        type,
                        attackData,
                        m_WhipEvent);
                }
                // visibility is 0..1 and height is the full tendril length. Scheduling is
                // skipped while the previous job is still running, and that frame keeps the old
                // points.
                void Display(float visibility, float height)
                {
                    if (job.IsCompleted == false)
                    {
                        return;
                    }
                    // Shifts the renderer sideways by index/3 toward the facing side. Index 1
                    // gives 0.333 units.
                    renderer.transform.localPosition = facing * (index / 3f) * Vector2.right;
                    // The seed scrolls at half the fixed-time rate, and index/3 plus the random
                    // offset separate the tentacles' phases.
                    float sineSeed = -(Time.fixedTime / 2f + index / 3f) + sineOffset;
                    // The target is made relative to the renderer. The job uses this offset's x
                    // sign to mirror the sweep animation.
                    Vector2 targetTranslated = whipTarget - (Vector2)renderer.transform.position;
                    Vector2 whipTargetDirection = targetTranslated.normalized;
                    const int segments = 96;
                    Vector2 direction = VectorExtensions.Rotate(Vector2.up, baseRotation * facing);
                    Vector2 lastPosition = Vector2.zero;
                    Vector2 lastWhipPosition = Vector2.zero;
                    // 3.75 per segment, which the job multiplies by the curve value to set the
                    // bend.
                    float tendrilResolution = 360f / segments;
                    // Per-segment length. Height 6 at visibility 1 gives 0.0625, and 96 segments
                    // span 6 units.
                    float length = height / segments * visibility;
                    // The texture flips toward the target during a whip and with the base
                    // direction otherwise, falling back to facing when the x sign is 0.
                    float xSign = math.sign(whipInUse ? whipTargetDirection.x : direction.x);
                    var texScale = renderer.sharedMaterial.mainTextureScale;
                    if (xSign == 0)
                    {
                        texScale.y = math.sign(facing);
                    }
                    else
                    {
                        texScale.y = xSign;
                    }
                    renderer.sharedMaterial.mainTextureScale = texScale;
                    renderer.positionCount = segments;
                    var jobHandles = JobHandles;
                    // Every input is copied by value. Only nativePoints and the shared read-only
                    // arrays are referenced.
                    job = new WhipSegmentJob
                    {
                        direction = direction, 
                        visibility = visibility,
                        facing = facing, 
                        index = index, 
                        length = length,
                        segments = m_Points.Length,
                        step = tendrilResolution,
                        lastPosition = lastPosition, 
                        m_Positions = nativePoints, 
                        mainCurve = NativeTendrilCurves[mainCurve],
                        sineSeed = sineSeed, 
                        whipProgress = whipProgress,
                        zOffset = zOffset,
                        lastWhipPosition = lastWhipPosition,
                        OwnerVelocity = m_Owner.Velocity,
                        whipInUse = whipInUse, 
                        whipTargetDirection = whipTargetDirection, 
                        whipTargetPosition = targetTranslated, 
                        HitReceivedTimer = HitReceivedTimer,
                        isUsingAnimation = useSweep,
                        animationPoints = SweepAnimation.Points,
                        animationIndices = SweepAnimation.Indices
                    }.Schedule();
                    // Recorded so OnDestroy can complete the job if this coroutine never reaches
                    // ApplyPositions.
                    jobHandles.Add(job);
                }
                // The job must complete before nativePoints is read. Its handle leaves the list
                // first, because it no longer needs completing on destroy.
                void ApplyPositions()
                {
                    JobHandles.Remove(job);
                    job.Complete();
                    for (int i = 0; i < nativePoints.Length; i++)
                    {
                        m_Points[i] = nativePoints[i];
                    }
                    renderer.SetPositions(m_Points);
                }
                void UpdateWhip()
                {
                    float deltaTime = Time.fixedDeltaTime;
                    facing = m_Owner.Facing.Value;
                    // Auto-seek runs when 2 s have passed since the last whip started.
                    if (lastWhipUsed < 2f)
                    {
                        if ((lastWhipUsed += deltaTime) >= 2f)
                        {
                            var location = m_Owner.GetEntityData<Location>();
                            int range = Mathf.CeilToInt(tendrilLength);
                            // Needs a valid platform and tile and a NavigationSystem. It searches
                            // range*2 tiles starting range tiles behind, clamped at tile 0. On
                            // failure, the next try comes 1.25 s later.
                            if (location.platformId < 0 || location.tileId < 0 || NavigationSystem.instance == null ||
                                !NavigationSystem.instance.SeekPlatform(new Location(location.platformId, math.max(0, location.tileId - range)), 1, range * 2, out var results, true, false, Allocator.Temp))
                            {
                                lastWhipUsed = 0.75f;
                            }
                            else
                            {
                                var team = m_Owner.GetEntityData<Team>().Value;
                                // After a successful search, the next one comes 1.5 s later
                                // whether or not an enemy turned up. The first character of
                                // another team becomes the target.
                                lastWhipUsed = 0.5f;
                                for (int i = 0; i < results.characters.Length; i++)
                                {
                                    if (team != results.characters[i].team.Value)
                                    {
                                        var position = m_Manager.GetComponentData<Position>(results.characters[i].entity);
                                        PrepareNextWhip(position.Value.xy);
                                        break;
                                    }
                                }
                                results.Dispose();
                            }
                        }
                    }
                    if (whipInUse)
                    {
                        float previousProgress = whipProgress;
                        if (useSweep)
                        {
                            // A sweep takes 0.75 s. A DANGER hitbox appears at progress 0.125, and
                            // the HURT hitbox at 0.45, followed by its retraction.
                            if ((whipProgress += deltaTime * (1f / SweepAnimation.Duration)) >= 1f)
                            {
                                whipInUse = false;
                            }
                            if (previousProgress < SweepAnimation.HitboxActivationTime && whipProgress >= SweepAnimation.HitboxActivationTime)
                            {
                                ActivateWhipHitbox(new Vector2(2f, 1f), HitboxManager.HitboxType.HURT);
                                StartCoroutine(RetractSweepHitbox());
                            }
                            else if (previousProgress < 0.125f && whipProgress >= 0.125f)
                            {
                                ActivateWhipHitbox(new Vector2(1.5f, 1.5f), HitboxManager.HitboxType.DANGER);
                            }
                        }
                        else
                        {
                            // A plain whip takes 0.2 s. It warns at 0.125 and strikes with the
                            // HURT hitbox only when progress reaches 1.
                            if ((whipProgress += deltaTime * 5f) >= 1f)
                            {
                                whipInUse = false;
                                ActivateWhipHitbox(Vector2.one, HitboxManager.HitboxType.HURT);
                                StartCoroutine(RetractWhipHitbox());
                            }
                            else if (previousProgress < 0.125f && whipProgress >= 0.125f)
                            {
                                ActivateWhipHitbox(new Vector2(1.5f, 1.5f), HitboxManager.HitboxType.DANGER);
                            }
                        }
                    }
                    else if (whipProgress > 0f)
                    {
                        // The whip path relaxes at 2 per second, so a full whip needs about 0.5 s
                        // to reach 0 before the handlers accept a new one.
                        whipProgress = math.clamp(whipProgress - deltaTime * 2f, 0f, 1f);
                    }
                    // One fixed step of lifetime is used up per call.
                    lifetime -= Time.fixedDeltaTime;
                }
                // Slides the hitbox from the target toward a point one unit above the manager over
                // about 0.1 s (5 steps at 0.02), then disables it.
                IEnumerator RetractSweepHitbox()
                {
                    for (float t = 0f; t < 1f; t += Time.fixedDeltaTime * 10f)
                    {
                        yield return m_FixedYield;
                        tentacle.Hitbox.transform.position = Vector2.Lerp(whipTarget, transform.position + Vector3.up, t);
                    }
                    yield return m_FixedYield;
                    tentacle.Hitbox.Disable();
                }
                // Same retraction, used after a plain whip's strike.
                IEnumerator RetractWhipHitbox()
                {
                    for (float t = 0f; t < 1f; t += Time.fixedDeltaTime * 10f)
                    {
                        yield return m_FixedYield;
                        tentacle.Hitbox.transform.position = Vector2.Lerp(whipTarget, transform.position + Vector3.up, t);
                    }
                    yield return m_FixedYield;
                    tentacle.Hitbox.Disable();
                }
            }
        }

        /// <summary>
        /// Spawns each configured whip in array order, waiting 0.25 s between them when
        /// m_StaggerSpawn is set.
        /// </summary>
        private IEnumerator SpawnRoutine()
        {
            for (int i = 0; i < m_SpawnOnAwake.Length; i++)
            {
                SpawnWhip(m_SpawnOnAwake[i].Lifetime,  m_SpawnOnAwake[i].SortOrder, m_SpawnOnAwake[i].CurveIndex,
                    m_SpawnOnAwake[i].SineIndex, m_SpawnOnAwake[i].Rotation, m_SpawnOnAwake[i].Length, m_SpawnOnAwake[i].AttackData, m_SpawnOnAwake[i].ZOffset,
                    m_SpawnOnAwake[i].UseSweepAnimation);
                if (m_StaggerSpawn)
                {
                    yield return m_WhipSpawnDelay;
                }
            }
        }

        /// <summary>
        /// Sets up a renderer: view-aligned, local-space, tiled texture, with no shadows, lighting
        /// data or motion vectors. Each renderer gets its own material copy, so mainTextureScale
        /// flips stay per tentacle. The property block receives starting shader values.
        /// </summary>
        private void Init(LineRenderer renderer)
        {
            renderer.alignment = LineAlignment.View;
            renderer.startColor = DefaultColor;
            renderer.endColor = DefaultColor;
            renderer.textureMode = LineTextureMode.Tile;
            renderer.generateLightingData = false;
            renderer.useWorldSpace = false;
            renderer.numCapVertices = 4;
            renderer.receiveShadows = false;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.sharedMaterial = new Material(m_Material);
            renderer.allowOcclusionWhenDynamic = false;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            var properties = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(properties);
            properties.SetFloat(ShaderFillAmount, float.MinValue);
            properties.SetVector(ShaderFlip, Vector4.one);
            properties.SetVector(ShaderFillOffset, new Vector4(0, 0, 1, 1));
            properties.SetColor(ShaderRenderColor, Color.white);
            renderer.SetPropertyBlock(properties);
        }

        /// <summary>
        /// Shader property ids, looked up once for Init.
        /// </summary>
        private static readonly int ShaderFillAmount = Shader.PropertyToID("_FillAmount");
        private static readonly int ShaderFillOffset = Shader.PropertyToID("_SpriteFillOffset");
        private static readonly int ShaderFlip = Shader.PropertyToID("_Flip");
        private static readonly int ShaderRenderColor = Shader.PropertyToID("_RendererColor");


        /// <summary>
        /// Registered only while enabled, so the timers stop decaying while this component is
        /// disabled.
        /// </summary>
        private void OnEnable()
        {
            UpdateManager.AddItem(this);
        }

        private void OnDisable()
        {
            UpdateManager.RemoveItem(this);
        }

        /// <summary>
        /// Only the fixed-update callback is used.
        /// </summary>
        public bool m_UseUpdate => false;

        public bool m_UseFixedUpdate => true;

        public bool m_UseLateUpdate => false;

        public void UpdateMe()
        {

        }

        /// <summary>
        /// Decays the shared timers once per fixed step. WhipCooldown may go below zero, since its
        /// checks only test for values above 0.
        /// </summary>
        public void FixedUpdateMe()
        {
            float deltaTime = Time.fixedDeltaTime;
            WhipCooldown -= deltaTime;
            // Clamped at 0, so the damping factor in jobs stays between 0 and 1.
            HitReceivedTimer = math.max(0f, HitReceivedTimer -= deltaTime * 4f);
        }

        public void LateUpdateMe()
        {

        }
    }
}
