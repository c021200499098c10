/*
 * Works out the order Harmony applies several patches to one method in. Records become graph
 * nodes, with duplicates removed by MethodId. Each record's Before and After owner lists become
 * edges between nodes. The nodes are pre-sorted by descending priority and then by Index. Then a
 * repeated pass emits every node whose predecessors are all emitted. When nothing can move, Cull
 * drops one blocking edge per round so a cycle cannot stop the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZensaTo.Shared {
    /// <summary>
    /// The order Harmony applies several patches to one method in: its own sort, not the file's, and
    /// not the load order.
    /// </summary>
    internal static class PatchOrder {
        public static List<PatchRecord> Sort(IList<PatchRecord> patches) {
            var index = new Dictionary<string, Node>(StringComparer.Ordinal);
            var nodes = new List<Node>();
            foreach (var patch in patches) {
                Node node;
                // Only the first record per MethodId becomes a node; later records with the same
                // id are dropped. A null id counts as "".
                if (!index.TryGetValue(patch.MethodId ?? "", out node)) {
                    node = new Node { Patch = patch };
                    index[patch.MethodId ?? ""] = node;
                    nodes.Add(node);
                }
            }

            foreach (var node in nodes) {
                // A patch's Before names owners it must precede, so Link makes each such node wait
                // on this one. Its After list gives the reverse edge.
                foreach (var other in nodes.Where(x => Has(node.Patch.Before, x.Patch.Owner)))
                    Link(node, other);
                foreach (var other in nodes.Where(x => Has(node.Patch.After, x.Patch.Owner)))
                    Link(other, node);
            }

            // Ties are settled by priority, then by file position, over the whole graph before
            // the walk: a higher priority patch can wait on a lower one reached later.
            nodes.Sort((a, b) => a.Patch.Priority != b.Patch.Priority
                ? b.Patch.Priority.CompareTo(a.Patch.Priority) : a.Patch.Index.CompareTo(b.Patch.Index));
            var handled = new HashSet<Node>();
            var result = new List<Node>(nodes.Count);
            var waiting = new List<Node>();
            var candidates = new List<Node>(nodes);
            // Each round walks the candidates in sorted order. A ready node is emitted at once,
            // and if other nodes wait on it, any waiting nodes it freed are emitted right behind
            // it, ahead of the rest of the round.
            while (candidates.Count != 0) {
                foreach (var node in candidates) {
                    if (node.After.All(handled.Contains)) {
                        result.Add(node);
                        handled.Add(node);
                        if (node.Before.Count != 0) ProcessWaiting(waiting, handled, result);
                    } else waiting.Add(node);
                }
                // Anything still waiting becomes the next round's candidates, after Cull has
                // removed one unmet edge.
                Cull(waiting, handled);
                candidates = new List<Node>(waiting);
                waiting.Clear();
            }
            return result.Select(n => n.Patch).ToList();
        }

        private static bool Has(string[] ids, string owner) {
            return ids != null && owner != null && Array.IndexOf(ids, owner) >= 0;
        }

        private static void Link(Node first, Node second) {
            if (!first.Before.Contains(second)) first.Before.Add(second);
            if (!second.After.Contains(first)) second.After.Add(first);
        }

        private static void ProcessWaiting(List<Node> waiting, HashSet<Node> handled, List<Node> result) {
            // After a node is taken out, count shrinks to match the list and i restarts at -1. The
            // scan then begins again from the front, since the new handled node may free earlier
            // entries.
            int count = waiting.Count;
            for (int i = 0; i < count; i++) {
                var node = waiting[i];
                if (!node.After.All(handled.Contains)) continue;
                waiting.Remove(node);
                result.Add(node);
                handled.Add(node);
                count--;
                i = -1;
            }
        }

        /// <summary>
        /// Scans from the last waiting node and removes only the first unmet predecessor edge it
        /// finds, from both sides, then returns. A cycle loses one edge per round.
        /// </summary>
        private static void Cull(List<Node> waiting, HashSet<Node> handled) {
            for (int i = waiting.Count - 1; i >= 0; i--) {
                foreach (var node in waiting[i].After) {
                    if (handled.Contains(node)) continue;
                    waiting[i].After.Remove(node);
                    node.Before.Remove(waiting[i]);
                    return;
                }
            }
        }

        private sealed class Node {
            public PatchRecord Patch;
            /// <summary>
            /// After holds the nodes that must come first; Before holds the nodes that wait on this
            /// one.
            /// </summary>
            public readonly List<Node> After = new List<Node>();
            public readonly List<Node> Before = new List<Node>();
        }
    }
}
