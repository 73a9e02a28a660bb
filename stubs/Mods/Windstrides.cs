// Stand-in for the Windstrides bow animations plug-in (windstride.bowanimations): a BowDrawDriver on
// the drawing player. ApplyPose holds the bow hand out in front at the height of its spine
// reference (a human's, in the player's own space), moving the hand bone.
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace Windstrides
{
    [BepInPlugin("windstride.bowanimations", "WindstridesBowAnimations", "1.1.1")]
    public class WindstridesPlugin : BaseUnityPlugin { }

    public class BowDrawDriver : MonoBehaviour
    {
        public Vector3 m_referenceSpine = new Vector3(0f, 1.1f, 0f);
        /// <summary>The spine height the last pose was taken at; NaN when none ran.</summary>
        public float m_poseHeight = float.NaN;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyPose()
        {
            m_poseHeight = m_referenceSpine.y;
            VisEquipment vis = GetComponent<VisEquipment>();
            Transform hand = vis != null && vis.m_leftHand != null ? vis.m_leftHand.parent : null;
            if (hand != null) hand.position = transform.TransformPoint(m_referenceSpine + new Vector3(0f, 0f, 0.5f));
        }

        /// <summary>One draw: the pose for this frame, and what it did.</summary>
        public string Draw()
        {
            m_poseHeight = float.NaN;
            ApplyPose();
            Transform socket = GetComponent<VisEquipment>().m_leftHand;
            return float.IsNaN(m_poseHeight) ? "bow drawn: no Windstrides pose"
                : string.Format(CultureInfo.InvariantCulture, "bow drawn: pose at spine height {0:0.###}, bow hand socket at {1:0.###}",
                    m_poseHeight, transform.InverseTransformPoint(socket.position).y);
        }
    }
}
