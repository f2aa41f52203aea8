// Stand-in for GameKit.Dependencies.Utilities (bundled with FishNet): src only imports the namespace and calls none of its members.
namespace GameKit.Dependencies.Utilities
{
    internal static class NamespaceAnchor { }
}
