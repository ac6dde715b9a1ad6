using Unity.Netcode;
using UnityEngine;

namespace SeeFight3D.World.Maps
{
    /// <summary>
    /// A gate between two zones on the one sea.
    /// </summary>
    public sealed class SeaGate : MonoBehaviour
    {
        /// <summary>
        /// Takes no action with either argument.
        /// </summary>
        public void Setup(SeaGateDef def, MapDefinition target)
        {
        }
    }
}
