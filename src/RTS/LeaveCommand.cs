/*
 * Puts a unit into a leaving state. Begin attaches at most one LeaveCommand. Its Start freezes
 * colliders, behaviours, navigation, animation and particles, then adds a white BuildGhost
 * overlay. Update fades that overlay over Duration seconds and then destroys the object.
 */
using UnityEngine;
using UnityEngine.AI;
using TAKSuccessor.Units;
using TAKSuccessor.Networking;

namespace TAKSuccessor.RTS
{
    /// <summary>味方ユニットが去っていく演出を起動する。離脱演出中は操作不能にし、フェードの後に消滅させる。</summary>
    public class LeaveCommand : MonoBehaviour
    {
        public const float Duration = 2f;

        float t;
        bool removeAtEnd;
        BuildGhost fade;

        public static bool Begin(Component c, bool removeAtEnd)
        {
            // Returns false without adding anything when the component is null or already leaving,
            // so repeated calls never stack a second timer or fade.
            if (c == null || c.GetComponent<LeaveCommand>() != null) return false;
            c.gameObject.AddComponent<LeaveCommand>().removeAtEnd = removeAtEnd;
            return true;
        }

        public static bool IsLeaving(Component c)
            => c != null && c.GetComponent<LeaveCommand>() != null;

        void Start()
        {
            // 操作不能・通常挙動の停止。姿は残す（消すときは透過で）。
            var unit = GetComponent<Unit>();
            if (unit) unit.Stop();
            foreach (var col in GetComponentsInChildren<Collider>()) col.enabled = false;
            foreach (var mb in GetComponentsInChildren<MonoBehaviour>())
            {
                // Skipping itself keeps this Update running; NetId and any BuildGhost already
                // present stay enabled.
                if (mb == this || mb is NetId || mb is BuildGhost) continue; // NetIdは止めない
                mb.enabled = false;
            }
            var agent = GetComponent<NavMeshAgent>();
            if (agent) agent.enabled = false;
            var obs = GetComponent<NavMeshObstacle>();
            if (obs) obs.enabled = false;
            foreach (var an in GetComponentsInChildren<Animator>()) an.speed = 0f;
            foreach (var ps in GetComponentsInChildren<ParticleSystem>()) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);

            // 白い半透明でフェードしていく。
            fade = gameObject.AddComponent<BuildGhost>();
            fade.glow = Color.white;
            fade.brightness = 1f;
            fade.Apply(transform);
            fade.SetProgress(1f);
        }

        void Update()
        {
            t += Time.deltaTime;
            // Progress runs from 1 at t=0 to 0 at t=Duration, for example 0.5 after one second,
            // and keeps falling below zero afterwards.
            if (fade) fade.SetProgress(1f - t / Duration); // 透明度 = 1 − 進捗
            // With removeAtEnd the object goes as soon as the fade ends.
            if (t >= Duration && removeAtEnd) { Destroy(gameObject); return; }
            // Without it, the object stays invisible and is destroyed 3 seconds later, at 5
            // seconds in total.
            if (t >= Duration + 3f) Destroy(gameObject);    // 残す場合も、見えなくなれば消す
        }
    }
}
