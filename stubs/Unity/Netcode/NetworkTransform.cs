// Stand-in for Unity's Netcode package: NetworkTransform; the server sends each tick the pose that moved past its thresholds,
// and a client puts its copy there.
using System;
using UnityEngine;

namespace Unity.Netcode.Components
{
    /// <summary>
    /// Moved flags a pose that has gone past the thresholds for sending, and Apply sets a received
    /// pose where this side has no authority.
    /// </summary>
    public class NetworkTransform : NetworkBehaviour
    {
        public enum AuthorityModes { Server, Owner }

        public AuthorityModes AuthorityMode = AuthorityModes.Server;
        public float PositionThreshold = 0.001f, RotAngleThreshold = 0.01f;
        public bool InLocalSpace;
        public bool Interpolate = true;

        public bool CanCommitToTransform => IsSpawned && (AuthorityMode == AuthorityModes.Server ? IsServer : IsOwner);

        [NonSerialized] Vector3 m_SentPosition;
        [NonSerialized] Quaternion m_SentRotation = Quaternion.identity;

        // True once per change the server has to send.
        internal bool Moved()
        {
            var p = transform.position; var r = transform.rotation;
            if ((p - m_SentPosition).sqrMagnitude < PositionThreshold * PositionThreshold && Quaternion.Angle(r, m_SentRotation) < RotAngleThreshold) return false;
            m_SentPosition = p; m_SentRotation = r;
            return true;
        }

        internal void Apply(Vector3 position, Quaternion rotation)
        {
            if (CanCommitToTransform) return;
            // The pose is set at once and Interpolate is ignored, unlike Netcode, which smooths it
            // on clients.
            transform.position = position;
            transform.rotation = rotation;
        }

        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            if (!CanCommitToTransform) throw new Exception("Teleporting on non-authoritative side is not allowed!");
            if (InLocalSpace) { transform.localPosition = newPosition; transform.localRotation = newRotation; }
            else { transform.position = newPosition; transform.rotation = newRotation; }
            transform.localScale = newScale;
        }
    }
}
