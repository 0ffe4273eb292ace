/*
 * Runs a networked enemy as a state machine whose decisions are made only on the host (master
 * client or single player) and mirrored to other clients through Photon RPCs. On the host, each
 * Update ticks the cooldowns and applies the despawn and stun overrides, then calls one State
 * method for the current state; each of those uses stateImpulse for one-time setup after a
 * transition and stateClock for timing. Every transition goes through UpdateState, which runs
 * UpdateStateRPC everywhere so all clients reset the clock and notify the visuals. Listeners added
 * in Awake for vision, investigation, spawn, despawn, hurt, death and grab events push the machine
 * into Notice, Investigate or Spawn. Bite and laser hits are found by segment distance to each
 * player's hip-to-chest segment, and laser aim is streamed to clients and smoothed there.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Photon.Pun;
using Random = UnityEngine.Random;

namespace Rrambaduli
{
    public class RrAI : MonoBehaviour
    {
        /// <summary>
        /// States travel over the network as their int value in UpdateStateRPC, so sender and
        /// receivers must share this exact member order.
        /// </summary>
        public enum State { Spawn, Idle, Roam, Investigate, Notice, Chase,
            BiteL, BiteR, LaserCharge, LaserFire, Leave, Despawn }

        /// <summary>
        /// Sent as an int through SfxRPC, so the order of members is part of the network message.
        /// </summary>
        private enum Sfx { BiteHit, LaserHit }

        /// <summary>
        /// Times in seconds, compared against stateClock, which restarts at zero on every state
        /// change; a bite lasts BiteLength and may deal damage only while the clock is between
        /// BiteHitStart and BiteHitEnd.
        /// </summary>
        internal const float NoticeLength = 1.17f;
        internal const float BiteLength = 1.00f;
        internal const float BiteHitStart = 0.36f;
        internal const float BiteHitEnd = 0.66f;
        internal const float BiteNeckSound = 0.27f;
        internal const float BiteSnapSound = 0.50f;
        internal const float ChargeLength = 0.87f;
        /// <summary>
        /// Largest gap in metres between an attack's point or segment and a player's hip-to-chest
        /// segment that still counts as a hit; a beam reaches at most 30 m.
        /// </summary>
        private const float BiteHitRadius = 0.6f;
        private const float BeamHitRadius = 0.3f;
        private const float BeamMaxDistance = 30f;

        public ParticleSystem particleBits;
        public ParticleSystem particleImpact;
        public ParticleSystem particleDirectionalBits;
        public Sound spawnSound;
        public Sound despawnSound;
        public Sound deathSound;
        public Sound biteHitSound;
        public Sound laserHitSound;
        public RrVisuals visuals;

        /// <summary>
        /// currentState is written only by UpdateStateRPC, so every client holds the same value;
        /// playerTarget is set by SetTarget on the host and by UpdateTargetRPC on the others.
        /// </summary>
        internal State currentState;
        internal PlayerAvatar playerTarget;
        internal Enemy enemy;
        internal PhotonView photonView;

        /// <summary>
        /// stateTimer is a per-state countdown that each state's setup block sets; stateClock
        /// counts up from the last transition; actionDone lets an attack hit at most once and lets
        /// Despawn be called once.
        /// </summary>
        private float stateTimer;
        private float stateClock;
        private bool actionDone;
        private bool wasStunned;

        /// <summary>
        /// secondBite allows exactly one follow-up bite from the other head; lastAttackWasBite lets
        /// Chase sometimes switch from biting to the laser.
        /// </summary>
        private bool secondBite;
        private bool lastAttackWasBite;

        /// <summary>
        /// On the host aimDir is steered by TrackAim; on clients it is slerped toward netAimDir,
        /// which LaserAimRPC updates.
        /// </summary>
        internal Vector3 aimDir = Vector3.forward;
        private Vector3 netAimDir = Vector3.forward;

        private Vector3 agentDestination;
        private Vector3 lastSeenPosition;
        private float lostSightTimer;
        private float biteCooldown;
        private float voiceCooldown;
        /// <summary>
        /// stateImpulse starts true so the first state's setup runs; the starting values delay the
        /// first laser by 3 s and the first idle line by 8 s.
        /// </summary>
        private bool stateImpulse = true;
        private float laserCooldown = 3f;
        private float chatterTimer = 8f;
        /// <summary>
        /// LineOfSight keeps its last result here and reuses it for 0.15 s to limit raycasts.
        /// </summary>
        private float losTimer;
        private bool losCached;
        private float aimSyncTimer;

        /// <summary>
        /// Subscribes the handlers below to events on sibling components; Update and the handlers
        /// use the enemy and photonView references cached here.
        /// </summary>
        private void Awake()
        {
            enemy = GetComponent<Enemy>();
            photonView = GetComponent<PhotonView>();
            GetComponent<EnemyVision>().onVisionTriggered.AddListener(OnVisionTriggered);
            GetComponent<EnemyStateInvestigate>().onInvestigateTriggered.AddListener(OnInvestigate);
            GetComponent<EnemyStateSpawn>().OnSpawn.AddListener(OnSpawn);
            GetComponent<EnemyStateDespawn>().OnDespawn.AddListener(OnDespawn);
            EnemyHealth health = GetComponent<EnemyHealth>();
            health.onHurt.AddListener(OnHurt);
            health.onDeath.AddListener(OnDeath);
            // The rigidbody is looked up as a child named "Rigidbody" under the parent; if it is
            // absent, OnGrabbed is never subscribed and grabbing never draws a reaction.
            EnemyRigidbody rb = transform.parent.Find("Rigidbody")?.GetComponent<EnemyRigidbody>();
            if (rb) rb.onGrabbed.AddListener(OnGrabbed);
        }

        private static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();
        private int EnemyIndex => SemiFunc.EnemyGetIndex(enemy);

        internal bool Lasering =>
            currentState == State.LaserCharge || currentState == State.LaserFire;
        internal float StateClock => stateClock;

        /* --- updates ------------------------------------------------------------ */

        private void Update()
        {
            // Advanced on every client before the host check, so StateClock is also current on
            // clients.
            stateClock += Time.deltaTime;
            if (!IsHost)
            {
                // Clients only smooth the laser aim toward the last value received from the host;
                // all decisions below run on the host.
                if (Lasering) aimDir = Vector3.Slerp(aimDir, netAimDir, 12f * Time.deltaTime).normalized;
                return;
            }
            // Nothing runs until the level exists.
            if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return;

            // Cooldowns may go below zero; every check uses <= 0, so the overshoot is harmless.
            voiceCooldown -= Time.deltaTime;
            biteCooldown -= Time.deltaTime;
            laserCooldown -= Time.deltaTime;

            // Follows the enemy's own Despawn state even if this machine is elsewhere.
            if (enemy.CurrentState == EnemyState.Despawn && currentState != State.Despawn)
                UpdateState(State.Despawn);
            // While stunned the machine is frozen; wasStunned makes the stun line play once per
            // stun, not every frame.
            if (enemy.IsStunned())
            {
                if (!wasStunned)
                {
                    wasStunned = true;
                    Say(Voice.Stun, true);
                }
                // A stun cancels any bite, laser or notice into Chase, and a laser that is cut
                // short gets half the configured cooldown instead of the full one.
                if (currentState == State.BiteL || currentState == State.BiteR ||
                    Lasering || currentState == State.Notice)
                {
                    if (Lasering) laserCooldown = RrPlugin.LaserCooldown.Value * 0.5f;
                    UpdateState(State.Chase);
                }
                // Returning here skips the state switch for the whole stun.
                return;
            }
            // Once the stun ends, stateImpulse reruns the current state's setup; in Chase, for
            // example, this restarts the 35 s limit.
            if (wasStunned)
            {
                wasStunned = false;
                stateImpulse = true;
            }

            // Movement states turn toward their velocity and Notice turns toward the target;
            // Chase, the bites and the laser handle facing inside their own methods.
            switch (currentState)
            {
                case State.Spawn:
                    StateSpawn();
                    break;
                case State.Idle:
                    StateIdle();
                    FaceVelocity();
                    break;
                case State.Roam:
                    StateRoam();
                    FaceVelocity();
                    break;
                case State.Investigate:
                    StateInvestigate();
                    FaceVelocity();
                    break;
                case State.Notice:
                    StateNotice();
                    FaceTarget(8f);
                    break;
                case State.Chase:
                    StateChase();
                    break;
                case State.BiteL:
                    StateBite(0);
                    break;
                case State.BiteR:
                    StateBite(1);
                    break;
                case State.LaserCharge:
                    StateLaserCharge();
                    break;
                case State.LaserFire:
                    StateLaserFire();
                    break;
                case State.Leave:
                    StateLeave();
                    FaceVelocity();
                    break;
                case State.Despawn:
                    StateDespawn();
                    break;
            }
        }

        /// <summary>
        /// Stair help is applied only on the host and only in the states that walk along the
        /// NavMesh.
        /// </summary>
        private void FixedUpdate()
        {
            if (!IsHost) return;
            if (currentState == State.Roam || currentState == State.Investigate ||
                currentState == State.Chase || currentState == State.Leave)
                StairAssist.FixedTick(enemy, RrFactory.HalfHeight, 0.42f);
        }

        /// <summary>
        /// Holds the enemy for 1 s after spawning, then hands over to Idle.
        /// </summary>
        private void StateSpawn()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                stateTimer = 1f;
            }

            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
                UpdateState(State.Idle);
        }

        /// <summary>
        /// ResetPath followed by Warp snaps the NavMesh agent onto the rigidbody so the two do not
        /// drift apart; Idle then waits 2.5 to 6 s.
        /// </summary>
        private void StateIdle()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                enemy.NavMeshAgent.ResetPath();
                enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);
                stateTimer = Random.Range(2.5f, 6f);
            }
            Chatter();
            // Returning before the timer ticks holds the enemy in Idle while this pause applies;
            // chatter still runs and the force-leave check is skipped.
            if (SemiFunc.EnemySpawnIdlePause()) return;

            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
                UpdateState(State.Roam);

            if (SemiFunc.EnemyForceLeave(enemy))
                UpdateState(State.Leave);
        }

        /// <summary>
        /// Picks a roam target, preferring a level point 5 to 15 m away and otherwise any point
        /// within 999 m.
        /// </summary>
        private void StateRoam()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                enemy.NavMeshAgent.ResetPath();
                enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);

                LevelPoint levelPoint = SemiFunc.LevelPointGet(transform.position, 5f, 15f)
                                ?? SemiFunc.LevelPointGet(transform.position, 0f, 999f);
                // The current position is the default destination; if no valid point is found, the
                // distance check below is under 1 m at once and Roam falls back to Idle.
                agentDestination = transform.position;
                // The level point is jittered by up to 3 m, snapped onto the NavMesh within 5 m,
                // and accepted only if ground on the Default layer lies within 5 m below.
                if (levelPoint && NavMesh.SamplePosition(levelPoint.transform.position + Random.insideUnitSphere * 3f,
                        out NavMeshHit hit, 5f, NavMesh.AllAreas) &&
                    Physics.Raycast(hit.position, Vector3.down, 5f, LayerMask.GetMask("Default")))
                    agentDestination = hit.position;
                stateTimer = 9f;
            }
            Chatter();

            enemy.NavMeshAgent.SetDestination(agentDestination);
            enemy.NavMeshAgent.OverrideAgent(RrPlugin.WalkSpeed.Value, 8f, 0.2f);
            // The 9 s timer drains only while the body has been stuck for over 2 s, so it limits
            // time spent stuck rather than total roam time.
            if (enemy.Rigidbody.notMovingTimer > 2f)
                stateTimer -= Time.deltaTime;

            if (stateTimer <= 0f || Vector3.Distance(transform.position, agentDestination) < 1f)
                UpdateState(State.Idle);

            if (SemiFunc.EnemyForceLeave(enemy))
                UpdateState(State.Leave);
        }

        /// <summary>
        /// Walks to agentDestination at 1.5 times walk speed, jumping over carts, until it arrives
        /// or gives up.
        /// </summary>
        private void StateInvestigate()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                stateTimer = 8f;
                enemy.Rigidbody.notMovingTimer = 0f;
                if (Random.value < 0.7f) Say(Voice.Search, false);
            }

            enemy.NavMeshAgent.SetDestination(agentDestination);
            enemy.NavMeshAgent.OverrideAgent(RrPlugin.WalkSpeed.Value * 1.5f, 8f, 0.2f);
            SemiFunc.EnemyCartJump(enemy);
            if (enemy.Rigidbody.notMovingTimer > 2f)
                stateTimer -= Time.deltaTime;

            // The timer always drains at a quarter rate and also at full rate while stuck: unstuck
            // the 8 s lasts 8 / 0.25 = 32 s, stuck it drains 1.25 per second and lasts about 6.4
            // s.
            stateTimer -= Time.deltaTime * 0.25f;
            // Arrival counts within 1.5 m of the rigidbody, and the state never ends during a
            // jump, so the cart jump can be reset first.
            if ((stateTimer <= 0f || Vector3.Distance(enemy.Rigidbody.transform.position, agentDestination) < 1.5f) &&
                !enemy.Jump.jumping)
            {
                SemiFunc.EnemyCartJumpReset(enemy);
                UpdateState(State.Idle);
            }

            if (SemiFunc.EnemyForceLeave(enemy))
                UpdateState(State.Leave);
        }

        /// <summary>
        /// Stops the agent for exactly NoticeLength and plays a forced notice line, then Stop(0)
        /// releases the agent before chasing.
        /// </summary>
        private void StateNotice()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                enemy.NavMeshAgent.ResetPath();
                enemy.NavMeshAgent.Stop(NoticeLength);
                Say(Voice.Notice, true);
            }
            if (stateClock >= NoticeLength)
            {
                enemy.NavMeshAgent.Stop(0f);
                UpdateState(State.Chase);
            }
        }

        /// <summary>
        /// Chase gives up after 35 s and turns to Leave; losing sight for more than 7 s sends the
        /// enemy to investigate the last seen position.
        /// </summary>
        private void StateChase()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                stateTimer = 35f;
                lostSightTimer = 0f;
                if (playerTarget) lastSeenPosition = playerTarget.transform.position;
            }

            // If the target dies, is disabled or is cleared, the chase ends at once.
            if (!Valid(playerTarget))
            {
                UpdateState(State.Idle);
                return;
            }

            bool los = LineOfSight(playerTarget);
            float flatDist = FlatDistance(playerTarget);

            if (los)
            {
                lastSeenPosition = playerTarget.transform.position;
                lostSightTimer = 0f;
            }
            else
            {
                lostSightTimer += Time.deltaTime;
            }

            if (lostSightTimer > 7f)
            {
                agentDestination = lastSeenPosition;
                UpdateState(State.Investigate);
                return;
            }

            // Attacks need line of sight and 0.3 s in Chase, so an attack can't start on the same
            // frame the enemy comes back from another.
            if (los && stateClock > 0.3f)
            {
                bool laserReady = laserCooldown <= 0f;
                // Within bite range, bites have priority; right after a bite, a ready laser has a
                // 30% chance to be used instead.
                if (flatDist <= RrPlugin.BiteRange.Value && biteCooldown <= 0f)
                {
                    if (laserReady && lastAttackWasBite && Random.value < 0.3f)
                    {
                        UpdateState(State.LaserCharge);
                        return;
                    }
                    StartBite();
                    return;
                }
                // Farther out, the laser fires only inside the configured range band and after 0.8
                // s in Chase.
                if (laserReady && stateClock > 0.8f &&
                    flatDist >= RrPlugin.LaserRangeMin.Value && flatDist <= RrPlugin.LaserRangeMax.Value)
                {
                    UpdateState(State.LaserCharge);
                    return;
                }
            }

            // Heads for the live position while the target is visible and otherwise for the last
            // seen one, which OnInvestigate may also move.
            Vector3 dest = los ? playerTarget.transform.position : lastSeenPosition;
            enemy.NavMeshAgent.SetDestination(dest);
            enemy.NavMeshAgent.OverrideAgent(RrPlugin.ChaseSpeed.Value, 10f, 0.2f);
            enemy.Rigidbody.OverrideFollowPosition(0.2f, RrPlugin.ChaseSpeed.Value + 1.5f);
            SemiFunc.EnemyCartJump(enemy);
            // Within 5 m of a visible target it turns to face the player instead of its path.
            if (los && flatDist < 5f)
                FaceTarget(8f);
            else
                FaceVelocity();

            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f || SemiFunc.EnemyForceLeave(enemy))
                UpdateState(State.Leave);
        }

        /// <summary>
        /// Chooses the first head at random; secondBite is cleared here rather than in StateBite,
        /// because the follow-up bite reenters StateBite through the other state.
        /// </summary>
        private void StartBite()
        {
            secondBite = false;
            int first = Random.value < 0.5f ? 0 : 1;
            UpdateState(first == 0 ? State.BiteL : State.BiteR);
            if (Random.value < 0.55f) Say(first == 0 ? Voice.BiteLeft : Voice.BiteRight, true);
        }

        /// <summary>
        /// side 0 is the left head (BiteL) and 1 the right (BiteR); the agent is held for
        /// BiteLength and turns toward the target only until the hit window opens, so its heading
        /// is fixed during the strike.
        /// </summary>
        private void StateBite(int side)
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                actionDone = false;
                enemy.NavMeshAgent.ResetPath();
                enemy.NavMeshAgent.Stop(BiteLength);
            }

            if (stateClock < BiteHitStart)
                FaceTarget(10f);

            if (!actionDone && stateClock >= BiteHitStart && stateClock <= BiteHitEnd)
            {
                // The jaw is passed as a zero-length segment, so the test is a point-to-segment
                // distance against each player's hip-to-chest line; only the first player found in
                // the list is hurt, once per bite.
                Vector3 jaw = visuals.MouthPos(side);
                foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                {
                    if (!Valid(p)) continue;
                    Vector3 hip = p.transform.position + Vector3.up * 0.1f;
                    Vector3 chest = p.PlayerVisionTarget.VisionTransform.position + Vector3.up * 0.1f;
                    if (SegmentDistance(jaw, jaw, hip, chest) <= BiteHitRadius)
                    {
                        actionDone = true;
                        Hurt(p, RrPlugin.BiteDamage.Value);
                        PlaySfx(Sfx.BiteHit, jaw);
                        if (Random.value < 0.4f) Say(Voice.Hit, false);
                        RrPlugin.Debug($"[Rrambaduli] {(side == 0 ? "left" : "right")} head bit {p.playerName}");
                        break;
                    }
                }
            }

            // After BiteLength a target still within BiteRange + 0.8 m and in sight gets one bite
            // from the other head; the transition resets stateClock, so the same timings repeat.
            if (stateClock >= BiteLength)
            {
                if (!secondBite && Valid(playerTarget) &&
                    FlatDistance(playerTarget) <= RrPlugin.BiteRange.Value + 0.8f &&
                    LineOfSight(playerTarget))
                {
                    secondBite = true;
                    UpdateState(side == 0 ? State.BiteR : State.BiteL);
                    if (Random.value < 0.6f) Say(side == 0 ? Voice.SecondBiteRight : Voice.SecondBiteLeft, true);
                    return;
                }
                // A finished sequence sets a 1.2 s bite cooldown and marks the bite for Chase's
                // laser choice.
                biteCooldown = 1.2f;
                lastAttackWasBite = true;
                UpdateState(State.Chase);
            }
        }

        /// <summary>
        /// The agent is held for the charge, the beam and 0.2 s more, so it stays still through
        /// both laser states.
        /// </summary>
        private void StateLaserCharge()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                enemy.NavMeshAgent.ResetPath();
                enemy.NavMeshAgent.Stop(ChargeLength + RrPlugin.LaserDuration.Value + 0.2f);
                // Aim starts straight at the target, then turns at 140 degrees per second while
                // charging.
                aimDir = DesiredAim();
                if (Random.value < 0.6f) Say(Voice.Laser, true);
            }
            FaceTarget(5f);
            TrackAim(140f);
            SyncAim();
            if (stateClock >= ChargeLength)
                UpdateState(State.LaserFire);
        }

        /// <summary>
        /// While firing, aim turns at the configured rate and the body turns slowly toward a point
        /// 5 m along the beam.
        /// </summary>
        private void StateLaserFire()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                actionDone = false;
            }
            TrackAim(RrPlugin.LaserTurnRate.Value);
            Vector3 eyes = visuals.EyesMid;
            FaceTowards(eyes + aimDir * 5f, 2.5f);
            SyncAim();

            if (!actionDone)
            {
                // The beam runs from the eyes to the first obstruction; the first player whose
                // segment lies within 0.3 m of it is hurt, and only once per firing.
                Vector3 end = BeamEnd(eyes, aimDir);
                foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                {
                    if (!Valid(p)) continue;
                    Vector3 hip = p.transform.position + Vector3.up * 0.1f;
                    Vector3 chest = p.PlayerVisionTarget.VisionTransform.position + Vector3.up * 0.1f;
                    if (SegmentDistance(eyes, end, hip, chest) <= BeamHitRadius)
                    {
                        actionDone = true;
                        Hurt(p, RrPlugin.LaserDamage.Value);
                        // The hit sound plays at the point on the player's hip-to-chest segment
                        // closest to the beam's end.
                        PlaySfx(Sfx.LaserHit, ClosestOnSegment(hip, chest, end));
                        if (Random.value < 0.4f) Say(Voice.Hit, false);
                        RrPlugin.Debug($"[Rrambaduli] laser hit {p.playerName}");
                        break;
                    }
                }
            }

            // Cooldown is the configured value times 0.85 to 1.2, and at least 0.4 s of bite
            // cooldown keeps a bite from following on the next frame.
            if (stateClock >= RrPlugin.LaserDuration.Value)
            {
                laserCooldown = RrPlugin.LaserCooldown.Value * Random.Range(0.85f, 1.2f);
                lastAttackWasBite = false;
                biteCooldown = Mathf.Max(biteCooldown, 0.4f);
                UpdateState(State.Chase);
            }
        }

        /// <summary>
        /// Prefers a level point 30 to 60 m from players and otherwise the point furthest from
        /// them; if none is found, SpawnedTimerSet(0) is called and the old destination is kept.
        /// </summary>
        private void StateLeave()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                LevelPoint levelPoint = SemiFunc.LevelPointGetPlayerDistance(transform.position, 30f, 60f, false)
                                ?? SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 5f);
                if (levelPoint)
                    agentDestination = levelPoint.transform.position;
                else
                    enemy.EnemyParent.SpawnedTimerSet(0f);
                stateTimer = 12f;
                SemiFunc.EnemyLeaveStart(enemy);
            }

            enemy.NavMeshAgent.SetDestination(agentDestination);
            enemy.NavMeshAgent.OverrideAgent(RrPlugin.WalkSpeed.Value * 1.5f, 8f, 0.2f);
            SemiFunc.EnemyCartJump(enemy);
            // As in Roam, the 12 s limit drains only while stuck; arriving within 1 m also ends
            // Leave in Idle.
            if (enemy.Rigidbody.notMovingTimer > 2f)
                stateTimer -= Time.deltaTime;

            if (stateTimer <= 0f || Vector3.Distance(transform.position, agentDestination) < 1f)
                UpdateState(State.Idle);
        }

        /// <summary>
        /// Waits 0.4 s and calls Despawn once; if the enemy leaves its Despawn state first, the
        /// machine returns to Idle.
        /// </summary>
        private void StateDespawn()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                actionDone = false;
                enemy.NavMeshAgent.ResetPath();
                enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);
                stateTimer = 0.4f;
            }

            if (enemy.CurrentState != EnemyState.Despawn)
            {
                UpdateState(State.Idle);
                return;
            }

            stateTimer -= Time.deltaTime;
            if (!actionDone && stateTimer <= 0f)
            {
                actionDone = true;
                enemy.EnemyParent.Despawn();
            }
        }

        /* --- aim ---------------------------------------------------------------- */

        private Vector3 DesiredAim()
        {
            // Aims 0.45 m below the target's vision point; with no valid target, or the target
            // under 0.1 m from the eyes, it keeps the current aim instead of normalising a
            // near-zero vector.
            Vector3 eyes = visuals.EyesMid;
            if (!Valid(playerTarget)) return aimDir;
            Vector3 to = playerTarget.PlayerVisionTarget.VisionTransform.position - Vector3.up * 0.45f - eyes;
            return to.sqrMagnitude > 0.01f ? to.normalized : aimDir;
        }

        private void TrackAim(float degreesPerSecond)
        {
            // A max magnitude change of 0 keeps the vector's length; at 140 degrees per second and
            // 60 fps aim turns about 2.33 degrees per frame.
            aimDir = Vector3.RotateTowards(aimDir, DesiredAim(),
                degreesPerSecond * Mathf.Deg2Rad * Time.deltaTime, 0f).normalized;
        }

        private void SyncAim()
        {
            // In multiplayer, aim is sent to the other clients at most once every 1/15 s, about 15
            // times a second; the host keeps its own value.
            if (!SemiFunc.IsMultiplayer()) return;
            aimSyncTimer -= Time.deltaTime;
            if (aimSyncTimer > 0f) return;
            aimSyncTimer = 1f / 15f;
            photonView.RPC("LaserAimRPC", RpcTarget.Others, aimDir);
        }

        internal Vector3 BeamEnd(Vector3 origin, Vector3 dir)
        {
            // RaycastAll returns hits in no set order, so the loop keeps the nearest one that is
            // not part of this enemy's own hierarchy; with no hit the beam is 30 m long.
            RaycastHit[] hits = Physics.RaycastAll(origin, dir, BeamMaxDistance,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            float length = BeamMaxDistance;
            Transform self = enemy && enemy.EnemyParent
                ? enemy.EnemyParent.transform : transform.root;
            foreach (RaycastHit h in hits)
                if (h.distance < length && !h.transform.IsChildOf(self))
                    length = h.distance;
            return origin + dir * length;
        }

        /* --- events ------------------------------------------------------------- */

        public void OnSpawn()
        {
            if (IsHost && SemiFunc.EnemySpawn(enemy))
                UpdateState(State.Spawn);
            spawnSound?.Play(transform.position);
        }

        public void OnDespawn()
        {
            // Clearing the target on the host keeps a stale target from carrying into the next
            // spawn.
            despawnSound?.Play(transform.position);
            if (IsHost) playerTarget = null;
        }

        public void OnVisionTriggered()
        {
            // Seeing the current chase target again only resets the lost-sight timer; a new
            // sighting moves Notice from a passive state or from a chase whose target is invalid,
            // and attacks, Notice, Spawn and Despawn ignore it.
            if (!IsHost || enemy.IsStunned()) return;
            PlayerAvatar p = enemy.Vision.onVisionTriggeredPlayer;
            if (!p) return;
            if (currentState == State.Chase && p == playerTarget)
            {
                lostSightTimer = 0f;
                return;
            }
            if (currentState == State.Idle || currentState == State.Roam ||
                currentState == State.Investigate || currentState == State.Leave ||
                (currentState == State.Chase && !Valid(playerTarget)))
            {
                SetTarget(p);
                UpdateState(State.Notice);
            }
        }

        public void OnInvestigate()
        {
            // Passive states move to the reported position; in Chase the position only replaces
            // lastSeenPosition after more than 0.5 s out of sight, and during Leave the event is
            // ignored.
            if (!IsHost) return;
            Vector3 pos = enemy.StateInvestigate.onInvestigateTriggeredPosition;
            if (currentState == State.Idle || currentState == State.Roam || currentState == State.Investigate)
            {
                agentDestination = pos;
                UpdateState(State.Investigate);
            }
            else if (currentState == State.Chase && lostSightTimer > 0.5f)
            {
                lastSeenPosition = pos;
            }
        }

        public void OnGrabbed()
        {
            // A grab sets the grabbing player as target, but only from a passive state and not
            // while stunned.
            if (!IsHost || enemy.IsStunned()) return;
            PlayerAvatar p = enemy.Rigidbody.onGrabbedPlayerAvatar;
            if (!p) return;
            if (currentState == State.Idle || currentState == State.Roam ||
                currentState == State.Investigate || currentState == State.Leave)
            {
                SetTarget(p);
                UpdateState(State.Notice);
            }
        }

        public void OnHurt()
        {
            // The hurt animation plays on every client; the voice and any retarget come from the
            // host.
            visuals.PlayHurt();
            if (!IsHost) return;
            Say(Voice.Hurt, false);
            if (currentState == State.Idle || currentState == State.Roam ||
                currentState == State.Investigate || currentState == State.Leave)
            {
                // The nearest player within 15 m becomes the target, not necessarily the one who
                // did the damage.
                PlayerAvatar p = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(15f, transform.position);
                if (p)
                {
                    SetTarget(p);
                    UpdateState(State.Notice);
                }
            }
        }

        public void OnDeath()
        {
            // Effects run on every client; the directional particles face away from the hurt
            // direction, and only the host despawns the enemy.
            GameDirector.instance.CameraShake.ShakeDistance(6f, 3f, 12f, transform.position, 0.5f);
            GameDirector.instance.CameraImpact.ShakeDistance(6f, 3f, 12f, transform.position, 0.12f);
            if (particleImpact) particleImpact.Play();
            if (particleBits) particleBits.Play();
            if (particleDirectionalBits)
            {
                particleDirectionalBits.transform.rotation = Quaternion.LookRotation(-enemy.Health.hurtDirection.normalized);
                particleDirectionalBits.Play();
            }
            deathSound?.Play(transform.position);
            visuals.PlayDeathVoice();
            if (IsHost) enemy.EnemyParent.Despawn();
        }

        /* --- helpers ------------------------------------------------------------ */

        private static bool Valid(PlayerAvatar p) => p && !p.isDisabled && !p.deadSet;

        /// <summary>
        /// Horizontal distance from the rigidbody, so a height gap doesn't push a player out of
        /// bite or laser range.
        /// </summary>
        private float FlatDistance(PlayerAvatar p)
        {
            Vector3 d = p.transform.position - enemy.Rigidbody.transform.position;
            d.y = 0f;
            return d.magnitude;
        }

        private void Hurt(PlayerAvatar p, int damage)
        {
            // Zero or negative damage does nothing; the enemy's index is passed as the source of
            // the damage.
            if (damage > 0 && p && p.playerHealth)
                p.playerHealth.HurtOther(damage, Vector3.zero, false, EnemyIndex);
        }

        private bool LineOfSight(PlayerAvatar p)
        {
            if (!Valid(p)) return false;
            // The cache is keyed by time only, and every caller here passes playerTarget.
            if (Time.time - losTimer < 0.15f) return losCached;
            Vector3 from = enemy.Vision.VisionTransform.position;
            Vector3 to = p.PlayerVisionTarget.VisionTransform.position - from;
            bool clear = true;
            // A ray that hits nothing, or hits a player, counts as clear; any other obstruction
            // blocks sight.
            if (Physics.Raycast(from, to, out RaycastHit hit, to.magnitude,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
                clear = hit.transform.CompareTag("Player") ||
                        hit.transform.GetComponentInParent<PlayerTumble>() ||
                        hit.transform.GetComponentInParent<PlayerAvatar>();
            losTimer = Time.time;
            losCached = clear;
            return clear;
        }

        private void FaceVelocity()
        {
            Vector3 v = enemy.NavMeshAgent.AgentVelocity;
            v.y = 0f;
            // Below 0.05 m/s the heading is kept, so LookRotation never gets a near-zero vector.
            if (v.magnitude > 0.05f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(v.normalized), 5f * Time.deltaTime);
        }

        private void FaceTarget(float speed)
        {
            if (playerTarget) FaceTowards(playerTarget.transform.position, speed);
        }

        private void FaceTowards(Vector3 pos, float speed)
        {
            // The offset is measured from the rigidbody and flattened, so only yaw changes;
            // offsets under 0.1 m are ignored.
            Vector3 d = pos - enemy.Rigidbody.transform.position;
            d.y = 0f;
            if (d.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(d.normalized), speed * Time.deltaTime);
        }

        private void Chatter()
        {
            chatterTimer -= Time.deltaTime;
            if (chatterTimer > 0f) return;
            // Tries a line every 9 to 18 s, only when a player is within 20 m, and still subject
            // to the voice cooldown.
            chatterTimer = Random.Range(9f, 18f);
            if (SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(20f, transform.position))
                Say(Voice.Idle, false);
        }

        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            // Projects p onto ab and clamps t to 0..1; for a=(0,0,0), b=(0,2,0), p=(1,3,0) this
            // gives t=6/4=1.5, clamped to 1, returning b; a zero-length segment returns a.
            float t = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return a + ab * t;
        }

        /// <summary>
        /// Closest distance between segments p1-p2 and p3-p4: sc is solved unclamped for the first
        /// segment and clamped, tc follows from it and is clamped, then sc is solved again from tc.
        /// </summary>
        private static float SegmentDistance(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4)
        {
            Vector3 u = p2 - p1;
            Vector3 v = p4 - p3;
            Vector3 w = p1 - p3;
            float a = Vector3.Dot(u, u);
            float b = Vector3.Dot(u, v);
            float c = Vector3.Dot(v, v);
            float d = Vector3.Dot(u, w);
            float e = Vector3.Dot(v, w);
            float denominator = a * c - b * b;
            // Near-parallel segments start from sc=0, and a zero-length first segment (the jaw)
            // keeps sc=0, giving a point-to-segment distance: jaw (0,1,0.5) against
            // (0,0,0)-(0,1.5,0) gives tc=1.5/2.25, closest point (0,1,0), distance 0.5, a bite
            // hit.
            float sc = denominator > 1e-6f ? Mathf.Clamp01((b * e - c * d) / denominator) : 0f;
            float tc = c > 1e-6f ? Mathf.Clamp01((b * sc + e) / c) : 0f;
            sc = a > 1e-6f ? Mathf.Clamp01((b * tc - d) / a) : 0f;
            return (p1 + u * sc - (p3 + v * tc)).magnitude;
        }

        /* --- state & RPCs ------------------------------------------------------- */

        private void UpdateState(State s)
        {
            // Only the host may change state, and asking for the current state does nothing, so
            // setup is never rerun by asking again; the RPC goes to all, so the host also changes
            // through UpdateStateRPC.
            if (!IsHost || s == currentState) return;
            RrPlugin.Debug($"[Rrambaduli] {currentState} -> {s}");
            if (SemiFunc.IsMultiplayer())
                photonView.RPC("UpdateStateRPC", RpcTarget.All, (int)s);
            else
                UpdateStateRPC((int)s);
        }

        private void SetTarget(PlayerAvatar p)
        {
            playerTarget = p;
            // The target is sent as a view ID; -1 for no target matches no player, so clients
            // clear theirs.
            if (SemiFunc.IsMultiplayer())
                photonView.RPC("UpdateTargetRPC", RpcTarget.Others, p ? p.photonView.ViewID : -1);
        }

        private void Say(Voice group, bool force = false)
        {
            // Forced lines skip the cooldown but still reset it to at least 3 s or the clip's
            // length plus 1 s: a 4.2 s clip blocks unforced lines for 5.2 s.
            if (!force && voiceCooldown > 0f) return;
            int count = RrVoice.Count(group);
            if (count == 0) return;
            // The clip index is chosen on the host and sent, so every client plays the same clip.
            int i = Random.Range(0, count);
            voiceCooldown = Mathf.Max(3f, RrVoice.Duration(RrVoice.Get(group, i)) + 1f);
            if (SemiFunc.IsMultiplayer())
                photonView.RPC("VoiceRPC", RpcTarget.All, (int)group, i);
            else
                VoiceRPC((int)group, i);
        }

        private void PlaySfx(Sfx sfx, Vector3 pos)
        {
            // The host decides on the hit; every client plays the sound and shake.
            if (SemiFunc.IsMultiplayer())
                photonView.RPC("SfxRPC", RpcTarget.All, (int)sfx, pos);
            else
                SfxRPC((int)sfx, pos);
        }

        [PunRPC]
        private void UpdateStateRPC(int s, PhotonMessageInfo info = default)
        {
            // Applies the transition on every client: impulse set, clock and timer zeroed, then
            // the visuals are told.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            currentState = (State)s;
            stateImpulse = true;
            stateClock = 0f;
            stateTimer = 0f;
            // Clients entering LaserCharge seed aimDir from their own copy of the target, or from
            // the visuals' forward direction, and copy it into netAimDir, so smoothing does not
            // start from a stale direction before the first aim update arrives.
            if (!IsHost && currentState == State.LaserCharge)
            {
                Vector3 eyes = visuals.EyesMid;
                aimDir = playerTarget
                    ? (playerTarget.PlayerVisionTarget.VisionTransform.position - Vector3.up * 0.45f - eyes).normalized
                    : visuals.transform.forward;
                netAimDir = aimDir;
            }
            visuals.OnStateChanged(currentState);
        }

        [PunRPC]
        private void UpdateTargetRPC(int viewID, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // Searches by view ID; if nothing matches, the target stays null.
            playerTarget = null;
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                if (p.photonView.ViewID == viewID) { playerTarget = p; break; }
        }

        [PunRPC]
        private void LaserAimRPC(Vector3 dir, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // Near-zero directions are dropped so netAimDir stays a unit vector.
            if (dir.sqrMagnitude > 0.01f) netAimDir = dir.normalized;
        }

        [PunRPC]
        private void VoiceRPC(int group, int index, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // Plays the clip the host chose, by group and index, on this client.
            visuals.PlayVoiceLocal((Voice)group, index);
        }

        [PunRPC]
        private void SfxRPC(int sfx, Vector3 pos, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // A bite hit adds an impact shake on top of the camera shake, while a laser hit uses
            // the camera shake alone.
            switch ((Sfx)sfx)
            {
                case Sfx.BiteHit:
                    biteHitSound?.Play(pos);
                    GameDirector.instance.CameraShake.ShakeDistance(4f, 2f, 8f, pos, 0.25f);
                    GameDirector.instance.CameraImpact.ShakeDistance(4f, 2f, 8f, pos, 0.1f);
                    break;
                case Sfx.LaserHit:
                    laserHitSound?.Play(pos);
                    GameDirector.instance.CameraShake.ShakeDistance(3f, 2f, 8f, pos, 0.2f);
                    break;
            }
        }
    }
}
