using System.Linq;
using UnityEngine;

namespace Rrambaduli
{
    /// <summary>
    /// Rrambaduli's model on the enemy's Visuals object: it follows the body, shoots the biting head out, shows the laser
    /// beams, and plays the footsteps, the heads' voices and the hurt flash. The bite is timed on ai.StateClock, so every
    /// peer shows it alike.
    /// </summary>
    public class RrVisuals : MonoBehaviour
    {
        private const float StepLength = 1.1f;
        private const float HurtFlashLength = 0.25f;

        public Transform followTarget;
        public Enemy enemy;
        public RrAI ai;
        /// <summary>The renderer in the base material under Mesh, where the game's own hurt flash looks.</summary>
        public MeshRenderer flashProxy;
        public Sound footstepSound;
        public Sound neckSound;
        public Sound snapSound;
        public Sound chargeSound;
        public AudioClip laserLoopClip;

        /// <summary>Index 0 is the left head, 1 the right, as in RrAI.StateBite.</summary>
        private Transform[] heads;
        private Transform[] mouths;
        private Transform[] eyes;
        private Vector3[] headRest;
        private GameObject[] beams;
        private Renderer[] renderers;
        private AudioSource laserLoop;
        private Vector3 lastPosition;
        private float lastClock;
        private float stepDistance;
        private float hurtTimer;

        private void Awake()
        {
            Transform model = transform.Find("Rr");
            Transform Part(string name) => model.GetComponentsInChildren<Transform>(true).First(t => t.gameObject.name == name);
            heads = new[] { Part("HeadL"), Part("HeadR") };
            mouths = new[] { Part("MouthL"), Part("MouthR") };
            eyes = new[] { Part("EyeL"), Part("EyeR") };
            headRest = heads.Select(h => h.localPosition).ToArray();
            renderers = model.GetComponentsInChildren<Renderer>(true);
            beams = RrFactory.LaserPrefab
                ? eyes.Select(_ => Instantiate(RrFactory.LaserPrefab, transform)).ToArray()
                : new GameObject[0];
            foreach (GameObject beam in beams) beam.SetActive(false);
            if (laserLoopClip)
            {
                laserLoop = gameObject.AddComponent<AudioSource>();
                laserLoop.clip = laserLoopClip;
                laserLoop.loop = true;
                laserLoop.volume = 0.9f;
            }
        }

        private bool Biting => ai.currentState == RrAI.State.BiteL || ai.currentState == RrAI.State.BiteR;

        internal Vector3 EyesMid
        {
            get
            {
                Pose();
                return (eyes[0].position + eyes[1].position) / 2f;
            }
        }

        internal Vector3 MouthPos(int side)
        {
            Pose();
            return mouths[side].position;
        }

        /// <summary>
        /// How far the head shoots out: from BiteNeckSound to BiteSnapSound, held to BiteHitEnd, back by BiteLength. Fully
        /// out, the mouth reaches the target, at most BiteRange ahead of the body.
        /// </summary>
        private float Reach(int side)
        {
            if (ai.currentState != (side == 0 ? RrAI.State.BiteL : RrAI.State.BiteR)) return 0f;
            float t = ai.StateClock;
            float amount = t < RrAI.BiteSnapSound
                ? Mathf.InverseLerp(RrAI.BiteNeckSound, RrAI.BiteSnapSound, t)
                : 1f - Mathf.InverseLerp(RrAI.BiteHitEnd, RrAI.BiteLength, t);
            float rest = headRest[side].z + mouths[side].localPosition.z;
            float target = ai.playerTarget
                ? Vector3.Dot(ai.playerTarget.transform.position - followTarget.position, followTarget.forward)
                : RrPlugin.BiteRange.Value;
            return amount * Mathf.Max(0f, Mathf.Min(target, RrPlugin.BiteRange.Value) - rest);
        }

        /// <summary>Follows the body and places the heads.</summary>
        private void Pose()
        {
            transform.position = followTarget.position;
            transform.rotation = followTarget.rotation;
            for (int side = 0; side < 2; side++)
                heads[side].localPosition = headRest[side] + Vector3.forward * Reach(side);
        }

        private bool Crossed(float time) => lastClock < time && ai.StateClock >= time;

        private void Update()
        {
            Pose();

            // A jump of more than a metre is a spawn, not a step.
            Vector3 position = followTarget.position;
            float moved = Vector3.Distance(position, lastPosition);
            lastPosition = position;
            if (moved < 1f) stepDistance += moved;
            if (stepDistance >= StepLength)
            {
                stepDistance = 0f;
                footstepSound?.Play(position - Vector3.up * RrFactory.HalfHeight);
            }

            if (Biting)
            {
                int side = ai.currentState == RrAI.State.BiteL ? 0 : 1;
                if (Crossed(RrAI.BiteNeckSound)) neckSound?.Play(heads[side].position);
                if (Crossed(RrAI.BiteSnapSound)) snapSound?.Play(mouths[side].position);
            }
            lastClock = ai.StateClock;

            if (ai.currentState == RrAI.State.LaserFire)
            {
                for (int i = 0; i < beams.Length; i++)
                {
                    Vector3 from = eyes[i].position;
                    Transform beam = beams[i].transform;
                    beam.position = from;
                    beam.rotation = Quaternion.LookRotation(ai.aimDir);
                    beam.localScale = new Vector3(1f, 1f, Vector3.Distance(from, ai.BeamEnd(from, ai.aimDir)));
                }
            }

            if (hurtTimer > 0f)
            {
                hurtTimer -= Time.deltaTime;
                float amount = Mathf.Clamp01(hurtTimer / HurtFlashLength);
                foreach (Renderer r in renderers)
                foreach (Material m in r.sharedMaterials)
                    if (m && m.HasProperty("_ColorOverlayAmount")) m.SetFloat("_ColorOverlayAmount", amount);
            }
        }

        internal void OnStateChanged(RrAI.State state)
        {
            lastClock = 0f;
            if (state == RrAI.State.LaserCharge) chargeSound?.Play(EyesMid);
            bool firing = state == RrAI.State.LaserFire;
            foreach (GameObject beam in beams) beam.SetActive(firing);
            if (!laserLoop) return;
            if (firing) laserLoop.Play();
            else laserLoop.Stop();
        }

        internal void PlayHurt() => hurtTimer = HurtFlashLength;

        /// <summary>Plays a line at the head that speaks: the left or right one for its bites, else between them.</summary>
        internal void PlayVoiceLocal(Voice group, int index)
        {
            AudioClip clip = RrVoice.Get(group, index);
            if (!clip) return;
            Vector3 at = group == Voice.BiteLeft || group == Voice.SecondBiteLeft ? heads[0].position
                : group == Voice.BiteRight || group == Voice.SecondBiteRight ? heads[1].position
                : (heads[0].position + heads[1].position) / 2f;
            AudioSource.PlayClipAtPoint(clip, at, RrPlugin.VoiceVolume.Value);
        }

        internal void PlayDeathVoice()
        {
            int count = RrVoice.Count(Voice.Death);
            if (count > 0) PlayVoiceLocal(Voice.Death, Random.Range(0, count));
        }
    }
}
