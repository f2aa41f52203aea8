/*
 * Lists the three Unity update callbacks plus Manual, marked serializable.
 */
namespace Synty.Tools.SyntyPropBoneTool
{
    [System.Serializable]
    public enum UpdateType { Update, FixedUpdate, LateUpdate, Manual }
}
