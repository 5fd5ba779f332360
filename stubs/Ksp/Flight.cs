// Stand-in for KSP's flight classes (Vessel, FlightGlobals, CelestialBody, PQS), written from this project's
// calls. It is not KSP.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Vessel : MonoBehaviour
{
    public Guid id = Guid.NewGuid();
    public string vesselName;
    public bool isEVA;
    public bool loaded = true;
    public List<Part> parts = new List<Part>();

    /// <summary>
    /// In KSP rootPart is a field set when the vessel is built, while this stub takes the first
    /// entry of parts, or null when the list is empty.
    /// </summary>
    public Part rootPart { get { return parts.Count > 0 ? parts[0] : null; } }

    public List<ProtoCrewMember> GetVesselCrew() { return parts.SelectMany(p => p.protoModuleCrew).ToList(); }

    public Vector3d GetWorldPos3D() { return transform.position; }

    public List<T> FindPartModulesImplementing<T>() where T : class
    {
        return parts.SelectMany(p => p.Modules).OfType<T>().ToList();
    }

    /// <summary>Takes the vessel out of the flight lists and destroys it.</summary>
    internal void Remove()
    {
        FlightGlobals.Vessels.Remove(this);
        FlightGlobals.VesselsLoaded.Remove(this);
        if (FlightGlobals.ActiveVessel == this) FlightGlobals.ActiveVessel = FlightGlobals.Vessels.FirstOrDefault();
        Destroy(gameObject);
    }
}

public class FlightGlobals : MonoBehaviour
{
    public static FlightGlobals fetch { get; internal set; }
    public static List<Vessel> Vessels { get; } = new List<Vessel>();
    public static List<Vessel> VesselsLoaded { get; } = new List<Vessel>();
    public static List<CelestialBody> Bodies { get; } = new List<CelestialBody>();
    public static Vessel ActiveVessel { get; internal set; }

    public static CelestialBody GetBodyByName(string name) { return Bodies.FirstOrDefault(b => b != null && b.bodyName == name); }
}

public class CelestialBody : MonoBehaviour
{
    public string bodyName;
    public double Radius;
    public PQS pqsController;
    public GameObject scaledBody;

    public Vector3d position { get { return transform.position; } }
}

public class PQS : MonoBehaviour
{
    public double radiusMax;
}

public class PQSMod : MonoBehaviour
{
    public bool modEnabled = true;
}

public class PQSMod_VertexHeightMap : PQSMod
{
    public double heightMapOffset;
    public double heightMapDeformity;
}
