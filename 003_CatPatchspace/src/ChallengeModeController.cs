/*
 * Runs the server side of a challenge mode on a one-second tick: once each world layer has
 * finished generating it scatters extra hazards, turrets and elder thornbacks across it, and it
 * gives each living player body a starter kit. Update gates everything on the challenge setting
 * and a running network session, and only the server spawns or grants anything. Trap spawning is
 * keyed by world instance and layer so each layer is populated once. Kits are keyed by body
 * instance, so a new body gets a new kit. Prefabs and items are loaded from Resources by name, and
 * each missing name is warned about once through a shared set.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using KrokoshaCasualtiesMP;
using UnityEngine;
namespace CatPatchspace
{
    internal sealed class ChallengeModeController : MonoBehaviour
    {
        /// <summary>
        /// Seconds between ticks, measured in real time, so paused or scaled game time does not
        /// slow the checks.
        /// </summary>
        private const double TickIntervalSeconds = 1.0;
        /// <summary>
        /// Entries are processed in array order, one distribution pass each. Arguments map
        /// positionally onto the ChallengeTrapProfile constructor, and unlisted optional arguments
        /// take its defaults. The resource name must match a Resources path exactly, since loading
        /// is case-sensitive.
        /// </summary>
        private static readonly ChallengeTrapProfile[] ChallengeTrapProfiles = new ChallengeTrapProfile[]
        {
            new ChallengeTrapProfile("spikestabber", 0.4f, 0.5f, 0f),
            new ChallengeTrapProfile("barbedwirefence", 0.7f, 0.8f, 4.8f),
            new ChallengeTrapProfile("beartrap", 0.2f, 0.25f, 1f),
            new ChallengeTrapProfile("CaveTicks", 0.15f, 0.2f, 4f, 0f, 3f),
            new ChallengeTrapProfile("caveticks", 0.15f, 0.16f, 4.8f),
            new ChallengeTrapProfile("jumppad", 0.6f, 0.8f, 0f),
            new ChallengeTrapProfile("landmine", 0.13f, 0.16f, 0.4f),
            new ChallengeTrapProfile("soundcannon", 0.4f, 0.45f, 1f),
            new ChallengeTrapProfile("coil", 0.2f, 0.3f, 2f),
            new ChallengeTrapProfile("wallbiter", 0.12f, 0.13f, 4.8f),
            new ChallengeTrapProfile("shadecrawler", 0.2f, 0.2f, 4.8f),
            new ChallengeTrapProfile("thornbackyoung", 0.24f, 0.26f, 4.8f),
            new ChallengeTrapProfile("overgrowntick", 0.22f, 0.24f, 4.8f),
            new ChallengeTrapProfile("grabberplant", 0.4f, 0.5f, 0f),
            new ChallengeTrapProfile("skullcrusher", 1.1f, 1.2f, 1f, 10f, 0f, true, false, Vector2.up),
            new ChallengeTrapProfile("geyser", 0.7f, 0.8f, 0.6f, 0f, 0f, false, false)
        };
        /// <summary>
        /// Set in Awake to the most recently awakened controller.
        /// </summary>
        private static ChallengeModeController _instance;
        /// <summary>
        /// Layer keys already populated in the current world instance; cleared when the world
        /// object changes.
        /// </summary>
        private readonly HashSet<string> _spawnedTrapLayerKeys = new HashSet<string>();
        /// <summary>
        /// Instance ids of bodies that have received a kit. A respawned body has a new id and is
        /// therefore eligible again.
        /// </summary>
        private readonly HashSet<int> _kitGrantedBodyIds = new HashSet<int>();
        /// <summary>
        /// Shared by trap prefab loading and kit item creation, so each missing resource name is
        /// logged only once for the controller's lifetime.
        /// </summary>
        private readonly HashSet<string> _missingResourceWarnings = new HashSet<string>();

        /// <summary>
        /// Instance id of the world seen last tick; zero until the first world is seen.
        /// </summary>
        private int _lastWorldInstanceId;
        private double _nextTickAt;

        private void Awake()
        {
            _instance = this;
        }

        private void OnDestroy()
        {
            // Only clear the static reference if another controller has not already replaced it.
            if (_instance == this) _instance = null;
        }

        private void Update()
        {
            // Clients still pass this gate, but below they only advance the timer.
            if (!CatPatchServerSettings.ChallengeModeEnabled || !KrokoshaScavMultiplayer.network_system_is_running)
                return;

            double now = Time.realtimeSinceStartupAsDouble;
            if (now < _nextTickAt)
                return;

            // The next tick time is scheduled before any work runs, so a slow or failing pass
            // still waits a full interval before the next attempt.
            _nextTickAt = now + TickIntervalSeconds;
            if (KrokoshaScavMultiplayer.is_server)
            {
                TrySpawnChallengeTraps();
                TryGrantStarterKits();
            }
        }

        private void TrySpawnChallengeTraps()
        {
            var world = WorldGeneration.world;
            // Spawning into a world that is still generating or instantiating would place entities
            // before the terrain exists.
            if (world == null || world.generatingWorld || world.instantiatingWorld)
                return;

            // Waits half a second after generation finishes, so at least one tick is skipped after
            // each new layer.
            if (world.timeSinceFinishedGeneration < 0.5f)
                return;

            int instanceId = world.GetInstanceID();
            // A different world object means every earlier layer key is stale, so the set is
            // reset.
            if (_lastWorldInstanceId != instanceId)
            {
                _lastWorldInstanceId = instanceId;
                _spawnedTrapLayerKeys.Clear();
            }

            // Layer identity, e.g. totalTraveled 3, biomeDepth 1 and amountOfLayers 5 give
            // "3:1:5".
            string key = world.totalTraveled + ":" + world.biomeDepth + ":" + world.amountOfLayers;
            if (_spawnedTrapLayerKeys.Contains(key))
                return;

            // The key is recorded before spawning, so a layer whose passes fail is not retried on
            // later ticks.
            _spawnedTrapLayerKeys.Add(key);
            int spawned = SpawnTrapPasses(world);
            Plugin.Logger.LogInfo("Challenge mode WIP trap scatter spawned " + spawned + " trap(s) for layer " + key + ".");
        }

        /// <summary>
        /// Returns the number of passes that reported success, not the number of entities created.
        /// A pass skipped because its density is zero still counts.
        /// </summary>
        private int SpawnTrapPasses(WorldGeneration world)
        {
            if (world == null)
                return 0;

            int spawned = 0;
            // The global density scales every trap pass and the turret pass, but not the elder
            // thornback count.
            float density = CatPatchServerSettings.ChallengeTrapDensity;
            for (int i = 0; i < ChallengeTrapProfiles.Length; i++)
            {
                if (DistributeChallengeTrap(world, ChallengeTrapProfiles[i], density))
                    spawned++;
            }

            if (SpawnChallengeTurrets(world, density))
                spawned++;

            if (SpawnElderThornbacks(world))
                spawned++;

            Plugin.Logger.LogInfo("Challenge mode WIP ran " + spawned + " vanilla trap distribution pass(es), density=" + density.ToString("0.##") + ".");
            return spawned;
        }

        private bool DistributeChallengeTrap(WorldGeneration world, ChallengeTrapProfile profile, float density)
        {
            GameObject prefab = LoadChallengePrefab(profile.ResourceName);
            if (prefab == null)
                return false;

            float spawnYOffset = profile.SpawnYOffset;
            float spawnYOffsetDeviation = profile.SpawnYOffsetDeviation;
            // Landmine height depends on a setting: with random height, mines spawn around offset
            // 5 with deviation 5, otherwise at a fixed 0.4 with no deviation.
            if (profile.ResourceName == "landmine")
            {
                if (CatPatchServerSettings.ChallengeRandomLandmineHeight)
                {
                    spawnYOffset = 5f;
                    spawnYOffsetDeviation = 5f;
                }
                else
                {
                    spawnYOffset = 0.4f;
                    spawnYOffsetDeviation = 0f;
                }
            }

            float trapMultiplier = CatPatchServerSettings.GetChallengeTrapMultiplier(profile.ResourceName);
            // Per-trap multiplier times global density. For example, density 1.5 and multiplier 2
            // give 3, so a beartrap pass asks for 0.6 to 0.75 per chunk.
            float adjustedDensity = density * trapMultiplier;
            // A zero or negative density disables this trap but still counts as a successful pass.
            if (adjustedDensity <= 0f)
                return true;

            float randomRotation = profile.RandomRotation;
            bool randomFlip = profile.RandomFlip;
            // With the orientation setting on, spike stabbers get up to 180 degrees of random
            // rotation and random flipping instead of their profile values.
            if (profile.ResourceName == "spikestabber" && CatPatchServerSettings.ChallengeRandomSpikeOrientation)
            {
                randomRotation = 180f;
                randomFlip = true;
            }

            try
            {
                // The per-chunk minimum and maximum are scaled by the adjusted density. The other
                // arguments come from the profile or from the overrides above.
                world.DistributeEntities(
                    prefab,
                    profile.MinPerChunk * adjustedDensity,
                    profile.MaxPerChunk * adjustedDensity,
                    spawnYOffset,
                    randomRotation,
                    spawnYOffsetDeviation,
                    false,
                    randomFlip,
                    null,
                    profile.IsTrap,
                    profile.Direction,
                    false);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Challenge mode WIP failed to distribute trap " + profile.ResourceName + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Places turrets one at a time on walls found by raycasts. It reports success even when no
        /// turret lands, as long as the prefab loaded.
        /// </summary>
        private bool SpawnChallengeTurrets(WorldGeneration world, float density)
        {
            GameObject prefab = LoadChallengePrefab("turret");
            if (world == null || prefab == null)
                return false;

            float turretMultiplier = CatPatchServerSettings.GetChallengeTrapMultiplier("turret");
            float adjustedDensity = density * turretMultiplier;
            if (adjustedDensity <= 0f)
                return true;

            // Target count is chunk count times a random 3 to 5 percent times density. For
            // example, 100 chunks at 0.04 and density 1 round to 4 attempts.
            int chunkCount = Mathf.Max(1, world.chunkWidth * world.chunkHeight);
            int target = Mathf.RoundToInt(chunkCount * UnityEngine.Random.Range(0.03f, 0.05f) * adjustedDensity);
            int spawned = 0;
            // Each attempt either places one turret or is dropped; failed raycasts are not
            // retried, so spawned can be below target.
            for (int i = 0; i < target; i++)
            {
                if (TrySpawnTurret(world, prefab))
                    spawned++;
            }

            Plugin.Logger.LogInfo("Challenge mode WIP turret pass target=" + target + ", spawned=" + spawned + ".");
            return true;
        }

        private bool TrySpawnTurret(WorldGeneration world, GameObject prefab)
        {
            if (world == null || prefab == null)
                return false;

            try
            {
                // By default any height in the world is allowed.
                float maxY = world.halfHeight;
                // When the local camera has a body, turrets are limited to at least 5 units below
                // it.
                if (PlayerCamera.main != null && PlayerCamera.main.body != null)
                    maxY = PlayerCamera.main.body.transform.position.y - 5f;

                Vector2 origin = new Vector2(
                    UnityEngine.Random.Range(-world.halfWidth, world.halfWidth),
                    UnityEngine.Random.Range(-world.halfHeight, maxY));
                float direction = UnityEngine.Random.value > 0.5f ? 1f : -1f;
                Vector2 raycastDirection = Vector2.right * direction;
                // Casts horizontally for up to one chunk width against the Ground layer only; with
                // no wall in range, nothing spawns.
                RaycastHit2D hit = Physics2D.Raycast(origin, raycastDirection, WorldGeneration.CHUNKSIZE, LayerMask.GetMask("Ground"));
                if (!hit)
                    return false;

                // Stepping one unit back along the ray places the turret just off the wall surface
                // instead of inside it.
                GameObject spawned = UnityEngine.Object.Instantiate<GameObject>(prefab, hit.point + Vector2.left * direction, Quaternion.identity);
                // The turret is mirrored on x depending on which side the wall was found.
                spawned.transform.localScale = new Vector3(-direction, 1f, 1f);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Challenge mode WIP failed to spawn turret: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Spawns a fixed number of elder thornbacks from the settings at uniformly random points
        /// inside the world bounds, with no ground check. A count of zero or less counts as a
        /// successful pass without loading the prefab.
        /// </summary>
        private bool SpawnElderThornbacks(WorldGeneration world)
        {
            int count = CatPatchServerSettings.ChallengeElderThornbackCount;
            if (count <= 0)
                return true;

            GameObject prefab = LoadChallengePrefab("thornbackelder");
            if (world == null || prefab == null)
                return false;

            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                // Each spawn has its own try, so one failure is logged and the remaining spawns
                // still run.
                try
                {
                    UnityEngine.Object.Instantiate<GameObject>(
                        prefab,
                        new Vector2(
                            UnityEngine.Random.Range(-world.halfWidth, world.halfWidth),
                            UnityEngine.Random.Range(-world.halfHeight, world.halfHeight)),
                        Quaternion.identity);
                    spawned++;
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning("Challenge mode WIP failed to spawn elder thornback: " + ex.Message);
                }
            }

            Plugin.Logger.LogInfo("Challenge mode WIP elder thornback pass target=" + count + ", spawned=" + spawned + ".");
            return true;
        }

        private GameObject LoadChallengePrefab(string resourceName)
        {
            GameObject prefab = Resources.Load<GameObject>(resourceName);
            if (prefab != null)
                return prefab;

            // HashSet.Add returns false for a name already recorded, which keeps repeated ticks
            // from flooding the log.
            if (_missingResourceWarnings.Add(resourceName))
                Plugin.Logger.LogWarning("Challenge mode resource not found: " + resourceName);
            return null;
        }

        /// <summary>
        /// Runs every server tick. The per-body set in GrantStarterKit stops repeats, so a new or
        /// respawned body is equipped within about a second.
        /// </summary>
        private void TryGrantStarterKits()
        {
            string[] kitItemIds = GetStarterKitItemIds();
            // An empty or blank kit setting disables kits entirely.
            if (kitItemIds.Length == 0)
                return;

            // The host's own body is handled separately because the client list excludes the host.
            GrantStarterKitToLocalServerBody(kitItemIds);
            IReadOnlyList<knetid> clientIds = GetClientIdsExceptHost();
            for (int i = 0; i < clientIds.Count; i++)
                GrantStarterKitToClient(clientIds[i], kitItemIds);
        }

        private void GrantStarterKitToLocalServerBody(string[] kitItemIds)
        {
            NetPlayer localPlayer = NetPlayer.LOCAL_PLAYER;
            if (localPlayer == null) return;
            GrantStarterKit(localPlayer.clientId, localPlayer.body, kitItemIds);
        }

        private void GrantStarterKitToClient(knetid clientId, string[] kitItemIds)
        {
            if (!NetPlayer.TryGetNetPlayerAndBodyFromClientId(clientId, out NetPlayer player, out Body body))
                return;
            GrantStarterKit(clientId, body, kitItemIds);
        }

        private void GrantStarterKit(knetid clientId, Body body, string[] kitItemIds)
        {
            // Dead or missing bodies are skipped and retried on later ticks.
            if (body == null || !body.alive)
                return;

            int bodyId = body.GetInstanceID();
            if (_kitGrantedBodyIds.Contains(bodyId))
                return;

            // Only an exact match with the built-in list uses the structured loadout; any other
            // list gives each item loose.
            int granted = IsDefaultChallengeLoadout(kitItemIds)
                ? GrantDefaultChallengeLoadout(body)
                : GrantConfiguredStarterKit(body, kitItemIds);
            // The body is marked only after at least one item succeeds, so a grant where nothing
            // lands is retried next tick.
            if (granted <= 0)
                return;

            _kitGrantedBodyIds.Add(bodyId);
            Plugin.Logger.LogInfo("Challenge mode granted starter kit to client " + clientId + ".");
        }

        private int GrantConfiguredStarterKit(Body body, string[] kitItemIds)
        {
            int granted = 0;
            for (int i = 0; i < kitItemIds.Length; i++)
            {
                if (TryGiveItem(body, kitItemIds[i]))
                    granted++;
            }
            return granted;
        }

        /// <summary>
        /// Builds the structured loadout and counts each item placed. Full success is 13 from the
        /// medkit (pen, ten sutures, tourniquet, the medkit itself) plus belt, pistol, chest drain
        /// and headlamp, giving 17, the length of the default list.
        /// </summary>
        private int GrantDefaultChallengeLoadout(Body body)
        {
            int granted = 0;

            // Items spawn at staggered heights above the body, 0.25 to 0.55 units, so they do not
            // start stacked at one point.
            Item medkit = CreateItem("medkit", body.transform.position + Vector3.up * 0.25f);
            if (medkit != null)
            {
                if (TryLoadIntoContainer(medkit, "combatpen"))
                    granted++;
                for (int i = 0; i < 10; i++)
                {
                    if (TryLoadIntoContainer(medkit, "medicalsuture"))
                        granted++;
                }
                if (TryLoadIntoContainer(medkit, "tourniquet"))
                    granted++;
                if (TryGiveExistingItem(body, medkit))
                    granted++;
            }

            Item belt = CreateItem("belt", body.transform.position + Vector3.up * 0.35f);
            Item pistol = CreateLoadedPistol(body.transform.position + Vector3.up * 0.45f);
            // The belt is worn if it is wearable, otherwise put in the inventory. Either way
            // counts once.
            if (belt != null)
            {
                bool wore = TryWearItem(body, belt);
                if (!wore && TryGiveExistingItem(body, belt))
                    granted++;
                else if (wore)
                    granted++;

                if (pistol != null)
                {
                    // The pistol goes into the belt's container if it fits, falling back to the
                    // inventory. This is tried even when the belt could be neither worn nor given.
                    if (TryLoadIntoContainer(belt, pistol))
                        granted++;
                    else if (TryGiveExistingItem(body, pistol))
                        granted++;
                }
            }
            else if (pistol != null && TryGiveExistingItem(body, pistol))
            {
                granted++;
            }

            if (TryGiveItem(body, "chestdrain"))
                granted++;

            Item headlamp = CreateItem("headlamp", body.transform.position + Vector3.up * 0.55f);
            if (headlamp != null)
            {
                bool wore = TryWearItem(body, headlamp);
                if (!wore && TryGiveExistingItem(body, headlamp))
                    granted++;
                else if (wore)
                    granted++;
            }

            return granted;
        }

        private bool TryGiveItem(Body body, string itemId)
        {
            if (body == null || string.IsNullOrWhiteSpace(itemId))
                return false;

            // Surrounding whitespace in the id is removed before lookup; blank ids are rejected
            // above.
            Item item = CreateItem(itemId.Trim(), body.transform.position + Vector3.up * 0.25f);
            if (item == null)
                return false;

            return TryGiveExistingItem(body, item);
        }

        private bool TryGiveExistingItem(Body body, Item item)
        {
            if (body == null || item == null)
                return false;

            try
            {
                // A non-negative free slot gets a direct pickup; otherwise the body's automatic
                // pickup chooses placement. True only means no exception was thrown.
                int? slot = body.FirstEmptySlot();
                if (slot.HasValue && slot.Value >= 0)
                    body.PickUpItem(item, slot.Value, true);
                else
                    body.AutoPickUpItem(item);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Challenge mode failed to give item " + item.id + ": " + ex.Message);
                return false;
            }
        }

        private bool TryWearItem(Body body, Item item)
        {
            if (body == null || item == null)
                return false;

            try
            {
                // Only items whose stats mark them wearable are worn; others return false so
                // callers fall back to giving.
                if (item.Stats == null || !item.Stats.wearable)
                    return false;

                body.WearWearable(item);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Challenge mode failed to wear item " + item.id + ": " + ex.Message);
                return false;
            }
        }

        private bool TryLoadIntoContainer(Item containerItem, string itemId)
        {
            if (containerItem == null || string.IsNullOrWhiteSpace(itemId))
                return false;

            // A freshly created item that does not fit is destroyed below, so failed loads leave
            // nothing in the world.
            Item loadItem = CreateItem(itemId.Trim(), containerItem.transform.position + Vector3.up * 0.05f);
            if (loadItem == null)
                return false;

            if (TryLoadIntoContainer(containerItem, loadItem))
                return true;

            UnityEngine.Object.Destroy(loadItem.gameObject);
            return false;
        }

        /// <summary>
        /// Checks capacity with CanHoldItem before LoadItem. A container item without a container
        /// returns false.
        /// </summary>
        private bool TryLoadIntoContainer(Item containerItem, Item item)
        {
            if (containerItem == null || item == null || containerItem.container == null)
                return false;

            try
            {
                if (!containerItem.container.CanHoldItem(item))
                    return false;

                containerItem.container.LoadItem(item);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Challenge mode failed to load item " + item.id + " into " + containerItem.id + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the pistol even when it could not be loaded. Callers only get null when the
        /// pistol itself is missing.
        /// </summary>
        private Item CreateLoadedPistol(Vector3 position)
        {
            Item pistolItem = CreateItem("pistol", position);
            if (pistolItem == null)
                return null;

            GunScript gun = pistolItem.GetComponent<GunScript>();
            if (gun == null)
                return pistolItem;

            Item magazineItem = CreateItem("smallmagazine", position + Vector3.up * 0.05f);
            AmmoScript magazine = magazineItem != null ? magazineItem.GetComponent<AmmoScript>() : null;
            if (magazine == null)
            {
                if (magazineItem != null)
                    UnityEngine.Object.Destroy(magazineItem.gameObject);
                return pistolItem;
            }

            // Fills the magazine to at least its maximum, e.g. 0 rounds with a maximum of 15
            // becomes 15; a larger count is kept.
            magazine.rounds = Mathf.Max(magazine.rounds, magazine.maxRounds);
            try
            {
                gun.LoadMag(magazine);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Challenge mode failed to load pistol magazine: " + ex.Message);
                // On a failed load the magazine is destroyed and the pistol is returned empty.
                UnityEngine.Object.Destroy(magazineItem.gameObject);
            }

            return pistolItem;
        }

        private Item CreateItem(string itemId, Vector3 position)
        {
            if (string.IsNullOrWhiteSpace(itemId))
                return null;

            // Lookup uses the trimmed id, but the warning set and message below use the id as
            // passed.
            GameObject prefab = Resources.Load<GameObject>(itemId.Trim());
            if (prefab == null)
            {
                if (_missingResourceWarnings.Add(itemId))
                    Plugin.Logger.LogWarning("Challenge mode kit item resource not found: " + itemId);
                return null;
            }

            GameObject spawned = UnityEngine.Object.Instantiate<GameObject>(prefab, position, Quaternion.identity);
            Item item = spawned != null ? spawned.GetComponent<Item>() : null;
            if (item != null)
                return item;

            // A prefab without an Item component is removed again so it does not stay in the world
            // as a stray object.
            if (spawned != null)
                UnityEngine.Object.Destroy(spawned);
            Plugin.Logger.LogWarning("Challenge mode kit resource has no Item component: " + itemId);
            return null;
        }

        private static string[] GetStarterKitItemIds()
        {
            string raw = CatPatchServerSettings.ChallengeStarterKitItems;
            if (string.IsNullOrWhiteSpace(raw))
                return new string[0];

            // Comma-separated list. For example, " medkit, ,belt " gives ["medkit", "belt"], since
            // entries are trimmed and blank ones dropped.
            string[] split = raw.Split(new char[] { ',' });
            var ids = new List<string>();
            for (int i = 0; i < split.Length; i++)
            {
                string trimmed = split[i].Trim();
                if (!string.IsNullOrWhiteSpace(trimmed))
                    ids.Add(trimmed);
            }

            return ids.ToArray();
        }

        /// <summary>
        /// Ordinal, case-sensitive and order-sensitive comparison against the 17 built-in ids; any
        /// reordering or extra entry selects the loose-item path.
        /// </summary>
        private static bool IsDefaultChallengeLoadout(string[] kitItemIds)
        {
            if (kitItemIds == null || kitItemIds.Length == 0)
                return false;

            string[] defaultIds = "medkit,combatpen,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,tourniquet,chestdrain,belt,pistol,headlamp".Split(new char[] { ',' });
            if (kitItemIds.Length != defaultIds.Length)
                return false;

            for (int i = 0; i < defaultIds.Length; i++)
            {
                if (kitItemIds[i] != defaultIds[i])
                    return false;
            }

            return true;
        }

        private static IReadOnlyList<knetid> GetClientIdsExceptHost()
        {
            try
            {
                // If reading the client list throws, an empty list is used instead, so the host's
                // kit is still granted and the tick continues.
                return ServerMain.AllClientIdsExceptHost;
            }
            catch
            {
                return new List<knetid>();
            }
        }

        /// <summary>
        /// Immutable settings for one trap pass. The fields are passed to
        /// WorldGeneration.DistributeEntities, with the per-chunk range scaled by density.
        /// Defaults: no rotation or deviation, no flip, trap flag on, and a zero direction vector.
        /// </summary>
        private sealed class ChallengeTrapProfile
        {
            public readonly string ResourceName;
            public readonly float MinPerChunk;
            public readonly float MaxPerChunk;
            public readonly float SpawnYOffset;
            public readonly float RandomRotation;
            public readonly float SpawnYOffsetDeviation;
            public readonly bool RandomFlip;
            public readonly bool IsTrap;
            public readonly Vector2 Direction;

            public ChallengeTrapProfile(
                string resourceName,
                float minPerChunk,
                float maxPerChunk,
                float spawnYOffset,
                float randomRotation = 0f,
                float spawnYOffsetDeviation = 0f,
                bool randomFlip = false,
                bool isTrap = true,
                Vector2 direction = default(Vector2))
            {
                ResourceName = resourceName;
                MinPerChunk = minPerChunk;
                MaxPerChunk = maxPerChunk;
                SpawnYOffset = spawnYOffset;
                RandomRotation = randomRotation;
                SpawnYOffsetDeviation = spawnYOffsetDeviation;
                RandomFlip = randomFlip;
                IsTrap = isTrap;
                Direction = direction;
            }
        }

    }
}
