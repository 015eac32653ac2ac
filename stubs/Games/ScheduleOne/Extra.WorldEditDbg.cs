using UnityEngine;
namespace Il2CppScheduleOne.StandIn
{
    public static partial class World
    {
        static World() { global::StandIn.HostRunner.Commands["dbgcam"] = _ => { var c = Camera.main; global::StandIn.HostRunner.Log("cam " + (c == null ? "null" : c.name + " " + c.transform.position + " " + c.transform.forward + " act=" + c.gameObject.activeInHierarchy)); foreach (var cc in Object.FindObjectsOfType<Camera>()) global::StandIn.HostRunner.Log(" cam " + cc.name + " tag=" + cc.tag + " en=" + cc.isActiveAndEnabled); RaycastHit h; global::StandIn.HostRunner.Log("hit " + Physics.Raycast(new Ray(c.transform.position, c.transform.forward), out h, 60f, ~0, QueryTriggerInteraction.Ignore) + " " + (h.collider==null?"":h.collider.name)); }; }
    }
}
