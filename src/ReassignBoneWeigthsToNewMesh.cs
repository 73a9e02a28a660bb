/*
 * On Start, rebinds this object's SkinnedMeshRenderer to an "Armature" transform found two levels
 * up, setting the root bone by name and copying four bone slots from fixed positions in the
 * armature's GetComponentsInChildren list.
 */
using UnityEngine;

namespace PlayerColors;

public class ReassignBoneWeigthsToNewMesh : MonoBehaviour
{
    public string rootBoneName = "Hips";

    private void Start()
    {
        // Any missing ancestor or a missing Armature child leaves the renderer untouched.
        Transform skeleton = this.transform?.parent?.parent?.Find("Armature")?.transform;

        if (skeleton == null)
        {
            return;
        }

        SkinnedMeshRenderer smr = this.gameObject.GetComponent<SkinnedMeshRenderer>();

        Transform[] newBones = smr.bones;

        smr.rootBone = skeleton.Find(rootBoneName);

        Transform[] skeletonBones = skeleton.GetComponentsInChildren<Transform>();

        newBones[31] = skeletonBones[41];
        newBones[8] = skeletonBones[12];
        newBones[9] = skeletonBones[13];
        newBones[10] = skeletonBones[14];

        // Unity's bones getter returns a copy, so the edited array only takes effect once assigned
        // back.
        smr.bones = newBones;
    }
}
