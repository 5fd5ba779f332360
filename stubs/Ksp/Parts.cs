// Stand-in for KSP's parts, part modules, resources, part loader and cargo inventory, written from this
// project's calls. It is not KSP.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using KspStandIn;
using UnityEngine;

public enum ResourceFlowMode { ALL_VESSEL }

public class PartResourceDefinition
{
    public string name;
    public string displayName;
    public float density;
    public int id;
}

public class PartResourceLibrary
{
    public static PartResourceLibrary Instance { get; internal set; }

    public readonly List<PartResourceDefinition> resourceDefinitions = new List<PartResourceDefinition>();

    public PartResourceDefinition GetDefinition(string name) { return resourceDefinitions.FirstOrDefault(d => d.name == name); }
    public PartResourceDefinition GetDefinition(int id) { return resourceDefinitions.FirstOrDefault(d => d.id == id); }
}

public class PartResource
{
    public Part part;
    public PartResourceDefinition info;
    public string resourceName;
    public double amount;
    public double maxAmount;
}

public class PartResourceList : IEnumerable<PartResource>
{
    internal readonly List<PartResource> list = new List<PartResource>();

    public PartResource this[string name] { get { return list.FirstOrDefault(r => r.resourceName == name); } }
    public int Count { get { return list.Count; } }

    public IEnumerator<PartResource> GetEnumerator() { return list.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

public class PartModuleList : IEnumerable<PartModule>
{
    internal readonly List<PartModule> list = new List<PartModule>();

    public T GetModule<T>() where T : PartModule { return list.OfType<T>().FirstOrDefault(); }

    public IEnumerator<PartModule> GetEnumerator() { return list.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

public class BaseEvent
{
    public string name;
    public string guiName;
    public bool guiActive;
    public bool active = true;
    internal Action invoke;

    public void Invoke() { invoke(); }
}

public class BaseEventList : IEnumerable<BaseEvent>
{
    internal readonly List<BaseEvent> list = new List<BaseEvent>();

    public BaseEvent this[string name] { get { return list.FirstOrDefault(e => e.name == name); } }

    public IEnumerator<BaseEvent> GetEnumerator() { return list.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

public class PartModule : MonoBehaviour
{
    public enum StartState { Flying }

    public Part part;
    public BaseEventList Events = new BaseEventList();

    public Vessel vessel { get { return part != null ? part.vessel : null; } }
    public string moduleName { get { return GetType().Name; } }

    public virtual void OnStart(StartState state) { }
    public virtual void OnUpdate() { }

    internal virtual void LoadExtra(ConfigNode node) { }
    internal virtual void SaveExtra(ConfigNode node) { }

    internal static IEnumerable<(FieldInfo field, KSPField attr)> KspFields(Type type)
    {
        foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            var a = f.GetCustomAttribute<KSPField>();
            if (a != null) yield return (f, a);
        }
    }

    /// <summary>Sets each [KSPField] named in the node, and builds Events from the [KSPEvent] methods.</summary>
    internal void Load(ConfigNode node)
    {
        foreach (var (f, _) in KspFields(GetType()))
        {
            string v = node.GetValue(f.Name);
            // Values convert with Convert.ChangeType under the invariant culture, so only types it
            // handles load here. Enum fields, for example, throw, where KSP parses such fields
            // through its own field parsers.
            if (v != null) f.SetValue(this, Convert.ChangeType(v, f.FieldType, CultureInfo.InvariantCulture));
        }
        if (Events.list.Count == 0)
        {
            foreach (MethodInfo m in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                var a = m.GetCustomAttribute<KSPEvent>();
                if (a == null) continue;
                MethodInfo method = m;
                // guiActiveUnfocused from the attribute is not carried into the event here, unlike
                // KSP's BaseEvent, which keeps it.
                Events.list.Add(new BaseEvent { name = m.Name, guiName = a.guiName, guiActive = a.guiActive, active = a.active, invoke = () => method.Invoke(this, null) });
            }
        }
        LoadExtra(node);
    }

    /// <summary>Writes the persistent [KSPField]s.</summary>
    internal void Save(ConfigNode node)
    {
        node.AddValue("name", moduleName);
        foreach (var (f, a) in KspFields(GetType()))
            if (a.isPersistant) node.AddValue(f.Name, f.GetValue(this));
        SaveExtra(node);
    }
}

public class InternalSeat
{
    public Part part;
    public ProtoCrewMember crew;
    public Kerbal kerbalRef;
}

public class InternalModel
{
    public List<InternalSeat> seats = new List<InternalSeat>();
}

/// <summary>A kerbal's model; its children are the body, helmet, head, visor and jetpack.</summary>
public class Kerbal : MonoBehaviour
{
    public ProtoCrewMember protoCrewMember;
}

public class Part : MonoBehaviour
{
    public string partName;
    public AvailablePart partInfo;
    public Vessel vessel;
    public float mass;
    public float explosionPotential = 0.5f;
    public Transform partTransform;
    public InternalModel internalModel;
    public readonly List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public PartModuleList Modules = new PartModuleList();
    public PartResourceList Resources = new PartResourceList();

    private void Update()
    {
        foreach (PartModule m in Modules.list.ToArray()) m.OnUpdate();
    }

    public T FindModuleImplementing<T>() where T : class { return Modules.list.OfType<T>().FirstOrDefault(); }

    public void RemoveCrewmember(ProtoCrewMember crew)
    {
        protoModuleCrew.Remove(crew);
        if (crew.seat != null)
        {
            if (crew.seat.kerbalRef != null) Destroy(crew.seat.kerbalRef.gameObject);
            crew.seat.kerbalRef = null;
            crew.seat.crew = null;
            crew.seat = null;
        }
    }

    /// <summary>The part goes, and its vessel with its last part.</summary>
    public void explode()
    {
        // Unlike KSP, no explosion effect plays and no game event fires here. The part is only
        // logged, taken off its vessel and destroyed.
        Output.Line("[fx] " + partInfo.title + " exploded (potential " + explosionPotential + ")");
        if (vessel != null)
        {
            vessel.parts.Remove(this);
            if (vessel.parts.Count == 0) vessel.Remove();
        }
        Destroy(gameObject);
    }

    public double RequestResource(string resourceName, double demand, ResourceFlowMode mode)
    {
        PartResourceDefinition def = PartResourceLibrary.Instance.GetDefinition(resourceName);
        return def == null ? 0 : RequestResource(def.id, demand, mode);
    }

    /// <summary>
    /// A positive demand takes what there is; a negative one stores up to the free room and returns the
    /// negative amount stored.
    /// </summary>
    public double RequestResource(int resourceID, double demand, ResourceFlowMode mode)
    {
        IEnumerable<Part> parts = mode == ResourceFlowMode.ALL_VESSEL && vessel != null ? vessel.parts : new List<Part> { this };
        double left = Math.Abs(demand);
        // Every matching tank is drained or filled in list order. KSP skips tanks whose flow is
        // switched off, and this stub has no such flag.
        foreach (PartResource r in parts.SelectMany(p => p.Resources.list).Where(r => r.info.id == resourceID))
        {
            double step = demand > 0 ? Math.Min(left, r.amount) : Math.Min(left, r.maxAmount - r.amount);
            r.amount += demand > 0 ? -step : step;
            left -= step;
        }
        return demand > 0 ? demand - left : demand + left;
    }
}

public class AvailablePart
{
    public string name;
    public string title;
    public string TechRequired;
    public Part partPrefab;
    internal ConfigNode config;
}

public static class PartLoader
{
    public static readonly List<AvailablePart> LoadedPartsList = new List<AvailablePart>();

    public static AvailablePart getPartInfoByName(string partName) { return LoadedPartsList.FirstOrDefault(p => p.name == partName); }

    /// <summary>Makes a part from its PART node: mass, modules with their fields, resources and seats.</summary>
    internal static Part Create(AvailablePart ap, ConfigNode saved = null)
    {
        var go = new GameObject(ap.name);
        Part part = go.AddComponent<Part>();
        part.partName = ap.name;
        part.partInfo = ap;
        part.partTransform = go.transform;
        part.mass = float.Parse(ap.config.GetValue("mass") ?? "0", CultureInfo.InvariantCulture);
        int seats = int.Parse(ap.config.GetValue("CrewCapacity") ?? "0", CultureInfo.InvariantCulture);
        if (seats > 0)
        {
            part.internalModel = new InternalModel();
            for (int i = 0; i < seats; i++) part.internalModel.seats.Add(new InternalSeat { part = part });
        }
        string light = ap.config.GetValue("light");
        if (light != null)
        {
            var lightObject = new GameObject(light);
            lightObject.transform.parent = go.transform;
            lightObject.AddComponent<Light>().flare = new Flare { name = light + "Flare" };
        }
        ConfigNode[] savedModules = saved != null ? saved.GetNodes("MODULE") : new ConfigNode[0];
        foreach (ConfigNode m in ap.config.GetNodes("MODULE"))
        {
            string typeName = m.GetValue("name");
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetTypes().FirstOrDefault(t => t.Name == typeName && typeof(PartModule).IsAssignableFrom(t))).FirstOrDefault(t => t != null);
            if (type == null) { Debug.LogWarning("No part module " + typeName); continue; }
            var module = (PartModule)go.AddComponent(type);
            module.part = part;
            module.Load(m);
            ConfigNode s = savedModules.FirstOrDefault(n => n.GetValue("name") == typeName);
            if (s != null) module.Load(s);
            part.Modules.list.Add(module);
        }
        ConfigNode[] savedResources = saved != null ? saved.GetNodes("RESOURCE") : new ConfigNode[0];
        foreach (ConfigNode r in ap.config.GetNodes("RESOURCE"))
        {
            string resourceName = r.GetValue("name");
            ConfigNode s = savedResources.FirstOrDefault(n => n.GetValue("name") == resourceName) ?? r;
            part.Resources.list.Add(new PartResource
            {
                part = part,
                resourceName = resourceName,
                info = PartResourceLibrary.Instance.GetDefinition(resourceName),
                amount = double.Parse(s.GetValue("amount"), CultureInfo.InvariantCulture),
                maxAmount = double.Parse(r.GetValue("maxAmount"), CultureInfo.InvariantCulture)
            });
        }
        return part;
    }
}

public class StoredPart
{
    public string partName;
    public int slotIndex;
    public int quantity = 1;
    public ProtoPartSnapshot snapshot;
}

/// <summary>A stored part's resources: the prefab's, at the amounts saved for them where a save has them.</summary>
public class ProtoPartSnapshot
{
    public readonly List<ProtoPartResourceSnapshot> resources = new List<ProtoPartResourceSnapshot>();

    internal ProtoPartSnapshot(Part prefab, ConfigNode saved = null)
    {
        foreach (PartResource r in prefab.Resources)
        {
            string amount = saved?.GetNodes("RESOURCE").FirstOrDefault(n => n.GetValue("name") == r.resourceName)?.GetValue("amount");
            resources.Add(new ProtoPartResourceSnapshot { resourceName = r.resourceName, definition = r.info, amount = amount != null ? double.Parse(amount, CultureInfo.InvariantCulture) : r.amount });
        }
    }
}

public class ProtoPartResourceSnapshot
{
    public string resourceName;
    public PartResourceDefinition definition;
    public double amount;
}

public class ModuleCargoPart : PartModule
{
}

public class ModuleInventoryPart : PartModule
{
    [KSPField] public int InventorySlots = 0;

    public Dictionary<int, StoredPart> storedParts = new Dictionary<int, StoredPart>();

    /// <summary>Stores one of the part in an empty slot; only cargo parts fit.</summary>
    public bool StoreCargoPartAtSlot(Part partPrefab, int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= InventorySlots || storedParts.ContainsKey(slotIndex)) return false;
        if (partPrefab.FindModuleImplementing<ModuleCargoPart>() == null) return false;
        storedParts[slotIndex] = new StoredPart { partName = partPrefab.partName, slotIndex = slotIndex, snapshot = new ProtoPartSnapshot(partPrefab) };
        return true;
    }

    public void ClearPartAtSlot(int slotIndex) { storedParts.Remove(slotIndex); }

    internal override void LoadExtra(ConfigNode node)
    {
        foreach (ConfigNode s in node.GetNodes("STOREDPART"))
        {
            int slot = int.Parse(s.GetValue("slotIndex"), CultureInfo.InvariantCulture);
            AvailablePart ap = PartLoader.getPartInfoByName(s.GetValue("partName"));
            storedParts[slot] = new StoredPart { partName = s.GetValue("partName"), slotIndex = slot, quantity = int.Parse(s.GetValue("quantity") ?? "1", CultureInfo.InvariantCulture), snapshot = ap != null ? new ProtoPartSnapshot(ap.partPrefab, s) : null };
        }
    }

    internal override void SaveExtra(ConfigNode node)
    {
        foreach (StoredPart sp in storedParts.Values)
        {
            ConfigNode s = node.AddNode("STOREDPART");
            s.AddValue("slotIndex", sp.slotIndex);
            s.AddValue("partName", sp.partName);
            s.AddValue("quantity", sp.quantity);
            if (sp.snapshot == null) continue;
            foreach (ProtoPartResourceSnapshot r in sp.snapshot.resources)
            {
                ConfigNode rn = s.AddNode("RESOURCE");
                rn.AddValue("name", r.resourceName);
                rn.AddValue("amount", r.amount);
            }
        }
    }
}
