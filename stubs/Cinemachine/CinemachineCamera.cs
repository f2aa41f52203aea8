// Stand-in for Unity.Cinemachine's CinemachineCamera: plain data on a component (no camera brain moves anything).
using UnityEngine;

namespace Unity.Cinemachine
{
    public class CinemachineCamera : MonoBehaviour
    {
        public Transform Follow { get; set; }
        public Transform LookAt { get; set; }
    }
}
