// Stand-in for Unity.Cinemachine's CinemachineCamera: plain data on a component; the brain's one job, putting the main camera where this camera is, happens in its LateUpdate.
using UnityEngine;

namespace Unity.Cinemachine
{
    public class CinemachineCamera : MonoBehaviour
    {
        public Transform Follow { get; set; }
        public Transform LookAt { get; set; }

        // What the main camera's brain does: it takes this camera's place each frame, after the
        // scripts that move this one (MeadowCamera runs earlier), so projections and clicks see it.
        void LateUpdate()
        {
            Camera main = Camera.main;
            if (main != null) main.transform.SetPositionAndRotation(transform.position, transform.rotation);
        }
    }
}
