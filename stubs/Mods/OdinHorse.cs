// Stand-in for the OdinHorse plug-in (Raelaziel.OdinHorse): a horse the local player rides. Mounting
// puts the rider's attach point on the horse's saddle; while ridden, the horse seats the rider and
// plays its riding pose on the rider's thighs each frame (rotation and, as a pose clip writes it, unit
// scale). Dismounting takes the rider off and stands the legs straight again.
using BepInEx;
using UnityEngine;

namespace OdinHorse
{
    [BepInPlugin("Raelaziel.OdinHorse", "OdinHorse", "1.8.0")]
    public class OdinHorsePlugin : BaseUnityPlugin { }

    public class Horse : MonoBehaviour
    {
        public Transform m_saddle;
        public Player m_rider;

        public static bool IsRiding(Player player) =>
            player != null && player.m_attachPoint != null && player.m_attachPoint.GetComponentInParent<Horse>() is Horse horse && horse.m_rider == player;

        public static Horse Spawn(Vector3 position)
        {
            var go = new GameObject("Horse");
            go.transform.position = position;
            Horse horse = go.AddComponent<Horse>();
            horse.m_saddle = new GameObject("Saddle").transform;
            horse.m_saddle.SetParent(go.transform, false);
            horse.m_saddle.localPosition = new Vector3(0f, 1.4f, 0f);
            return horse;
        }

        public void Mount(Player player)
        {
            m_rider = player;
            player.m_attachPoint = m_saddle;
        }

        public void Dismount()
        {
            if (m_rider == null) return;
            Pose(Quaternion.identity, false);
            m_rider.m_attachPoint = null;
            m_rider = null;
        }

        private void LateUpdate()
        {
            if (m_rider == null) return;
            m_rider.transform.position = m_saddle.position;
            Pose(Quaternion.Euler(-80f, 0f, 0f), true);
        }

        private void Pose(Quaternion thigh, bool unitScale)
        {
            foreach (Transform bone in m_rider.GetComponentsInChildren<Transform>(true))
                if (bone.name == "LeftUpLeg" || bone.name == "RightUpLeg")
                {
                    bone.localRotation = thigh;
                    if (unitScale) bone.localScale = Vector3.one;
                }
        }
    }
}
