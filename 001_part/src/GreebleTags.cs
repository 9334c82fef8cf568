using System;
using Unity.Entities;

/// <summary>
/// Tag on a greeble entity whose build data is still being turned into an instance.
/// </summary>
[Serializable]
public struct GreebleBeingSetup : IComponentData
{
}

/// <summary>
/// Tag on a finished greeble instance.
/// </summary>
[Serializable]
public struct GreebleInstance : IComponentData
{
}
