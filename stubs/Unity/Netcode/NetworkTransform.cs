// Stand-in for Unity's Netcode package: NetworkTransform holds its settings; in one process the transform is already where it is.
using System;
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public enum AuthorityModes { Server, Owner }

        public AuthorityModes AuthorityMode = AuthorityModes.Server;
        public bool SyncPositionX = true, SyncPositionY = true, SyncPositionZ = true;
        public bool SyncRotAngleX = true, SyncRotAngleY = true, SyncRotAngleZ = true;
        public bool SyncScaleX = true, SyncScaleY = true, SyncScaleZ = true;
        public float PositionThreshold = 0.001f, RotAngleThreshold = 0.01f, ScaleThreshold = 0.01f;
        public bool UseQuaternionSynchronization, UseQuaternionCompression, UseHalfFloatPrecision;
        public bool InLocalSpace;
        public bool Interpolate = true;
        public bool SlerpPosition;

        public bool CanCommitToTransform => IsSpawned && (AuthorityMode == AuthorityModes.Server ? IsServer : IsOwner);

        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            if (!CanCommitToTransform) throw new Exception("Teleporting on non-authoritative side is not allowed!");
            if (InLocalSpace) { transform.localPosition = newPosition; transform.localRotation = newRotation; }
            else { transform.position = newPosition; transform.rotation = newRotation; }
            transform.localScale = newScale;
        }
    }
}
