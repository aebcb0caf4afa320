/*
 * Plays the sounds of the zip-line harness: one-shot clicks and impacts, a retrieval loop, ratchet
 * ticks and a slide loop. RopeAdjusted and SlideMotion only record state. TickAudio runs once per
 * LateUpdate, smooths the rope and slide speeds exponentially, plays any ratchet tick that is due,
 * and fades the slide loop toward a volume based on speed. OnDisable stops every source and resets
 * all the counters.
 */
using UnityEngine;

namespace quaternion.MrZippy
{
    public sealed class ZippyAudio : MonoBehaviour
    {
        public AudioSource Events, Retrieval, Ratchets, Slide;
        public AudioClip Attachment, Detachment, Breakaway, RetrievalLoop, PayoutRatchet, HaulRatchet, SlideLoop;

        public int RatchetTicksPlayed { get; private set; }
        public float AverageRopeSpeed { get; private set; }
        public float AverageSlideSpeed { get; private set; }
        const float AverageSeconds = .15f;
        float ratchetDistance, pendingDistance, slideTarget, ratchetCooldown;
        int ratchetDirection;
        bool pendingRatchet, slideEnabled;

        public void Click(AudioClip clip)
        {
            if (Events == null || clip == null) return;
            // DockImpact moves Events to a world position, so Click first moves it back to the
            // local origin.
            Events.transform.localPosition = Vector3.zero;
            Events.PlayOneShot(clip, .65f);
        }
        public void DockImpact(Vector3 position)
        {
            if (Events == null || Detachment == null) return;
            Events.transform.position = position;
            Events.PlayOneShot(Detachment, .65f);
        }
        public void BeginRetrieval()
        {
            if (Retrieval == null || RetrievalLoop == null) return;
            Retrieval.clip = RetrievalLoop; Retrieval.loop = true; Retrieval.pitch = 1.4f; Retrieval.Play();
        }
        /// <summary>
        /// Pitch goes from 1.4 at rest up to 2.35 at speed 12 or more. For example, a speed of 6
        /// gives 1.875.
        /// </summary>
        public void RetrievalSpeed(float speed) { if (Retrieval != null) Retrieval.pitch = 1.4f + Mathf.Clamp01(speed / 12f) * .95f; }
        public void StopRetrieval() { if (Retrieval != null) Retrieval.Stop(); }
        public void RopeAdjusted(float amount)
        {
            if (Mathf.Abs(amount) < .0001f) return;
            int direction = amount > 0 ? 1 : -1;
            // When the direction reverses, the accumulated distance, the armed tick and the
            // average rope speed all start over.
            if (direction != ratchetDirection) { AverageRopeSpeed = pendingDistance = ratchetDistance = 0f; pendingRatchet = false; ratchetDirection = direction; }
            pendingDistance += Mathf.Abs(amount); ratchetDistance += Mathf.Abs(amount);
            // Each 0.035 of travel arms one tick, and the remainder carries over. For example,
            // 0.05 arms a tick and keeps 0.015. Several crossings in one frame still arm just one
            // tick.
            if (ratchetDistance >= .035f) { ratchetDistance %= .035f; pendingRatchet = true; }
        }
        public void SlideMotion(bool enabled, float speed, Vector3 position)
        {
            slideEnabled = enabled; slideTarget = enabled ? Mathf.Abs(speed) : 0f;
            if (Slide != null) Slide.transform.position = position;
        }
        public void StopSlide()
        {
            slideEnabled = false; AverageSlideSpeed = slideTarget = 0f;
            if (Slide != null) { Slide.Stop(); Slide.volume = 0f; }
        }

        public void TickAudio(float dt)
        {
            if (dt <= 0f) return;
            ratchetCooldown = Mathf.Max(0f, ratchetCooldown - dt);
            // This is an exponential average with a 0.15 s time constant. When dt equals 0.15,
            // alpha is about 0.632.
            float alpha = 1f - Mathf.Exp(-dt / AverageSeconds);
            // pendingDistance over dt gives this frame's rope speed. It is cleared so each
            // distance is counted once.
            AverageRopeSpeed += ((pendingDistance / dt) - AverageRopeSpeed) * alpha; pendingDistance = 0f;
            if (Ratchets != null)
            {
                // For example, an average speed of 3 gives pitch 1.14. The pitch is capped at 3.
                Ratchets.pitch = Mathf.Min(3f, .92f + .22f * AverageRopeSpeed / 3f);
                if (pendingRatchet && ratchetCooldown <= 0f)
                {
                    // Direction 0, before any adjustment, counts as hauling.
                    AudioClip clip = ratchetDirection <= 0 ? HaulRatchet : PayoutRatchet;
                    if (clip != null)
                    {
                        Ratchets.PlayOneShot(clip, .65f);
                        // The next tick waits at least 60/900 s (about 0.067 s), or longer for a
                        // long clip.
                        ratchetCooldown = Mathf.Max(60f / 900f, clip.length / .92f);
                        RatchetTicksPlayed++;
                    }
                }
            }
            // A tick armed during cooldown is dropped, not queued.
            pendingRatchet = false;
            AverageSlideSpeed += (slideTarget - AverageSlideSpeed) * alpha;
            if (Slide == null) return;
            if (!slideEnabled || SlideLoop == null) { StopSlide(); return; }
            Slide.pitch = 1.1f + 1.1f * Mathf.Clamp01(AverageSlideSpeed / 12f);
            // Volume stays at zero below speed 0.05 and reaches 0.45 at 2.05. It changes by at
            // most 3 per second.
            float targetVolume = Mathf.Clamp01((AverageSlideSpeed - .05f) / 2f) * .45f;
            Slide.volume = Mathf.MoveTowards(Slide.volume, targetVolume, dt * 3f);
            if (Slide.volume > .001f)
            {
                // Any other clip on Slide is stopped before the loop is assigned.
                if (Slide.clip != SlideLoop) { Slide.Stop(); Slide.clip = SlideLoop; }
                Slide.loop = true; if (!Slide.isPlaying) Slide.Play();
            }
            else if (Slide.isPlaying) Slide.Stop();
        }
        void LateUpdate() { TickAudio(Time.deltaTime); }
        void OnDisable() { StopSlide(); StopRetrieval(); if (Ratchets != null) Ratchets.Stop(); if (Events != null) Events.Stop(); ratchetCooldown = ratchetDistance = pendingDistance = AverageRopeSpeed = 0f; RatchetTicksPlayed = 0; pendingRatchet = false; ratchetDirection = 0; }
    }
}
