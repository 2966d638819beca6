/*
 * Holds an object's numeric network id and passes itself to NetSync.Forget when destroyed.
 */
using UnityEngine;

namespace TAKSuccessor.Networking
{
    [DisallowMultipleComponent]
    public class NetId : MonoBehaviour
    {
        public int id;
        void OnDestroy() => NetSync.Forget(this);
    }
}
