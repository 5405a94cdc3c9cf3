/*
 * Merges several ordered lists of strings into one order. Each list becomes a chain of counted
 * edges from a shared root node keyed by the empty string, and each repeat of a pair adds one to
 * that edge's count. GetSortedResult then runs a depth-first topological sort from the root. Each
 * added item appears once in the result, and cycles from conflicting lists are cut rather than
 * reported.
 */
using System.Collections.Generic;
using System.Linq;

namespace WelterenMineralModel.Reporting
{
    public class AggregateReportSorter
    {
        private readonly Graph _graph = new Graph();
        /// <summary>
        /// Links the root to the first item and each item to the next, so [a, b, c] adds root to a,
        /// a to b and b to c; an empty sequence changes nothing.
        /// </summary>
        public void AddSortedList(IEnumerable<string> sortedItems)
        {
            var previousKey = _graph.InitialNodeName;
            foreach (var item in sortedItems)
            {
                _graph.AddEdge(previousKey, item);
                previousKey = item;
            }
        }

        public List<string> GetSortedResult()
        {
            return _graph.SortedItems();
        }

        private class Graph
        {
            private readonly Dictionary<string, Node> AdjacencyList = new Dictionary<string, Node>();

            public readonly string InitialNodeName = string.Empty;

            public void AddEdge(string first, string second)
            {
                if (!AdjacencyList.TryGetValue(first, out var firstNode))
                {
                    firstNode = new Node(first);
                    AdjacencyList[first] = firstNode;
                }

                if (!AdjacencyList.TryGetValue(second, out var secondNode))
                {
                    secondNode = new Node(second);
                    AdjacencyList[second] = secondNode;
                }

                firstNode.AddAdjacent(secondNode);
            }

            /// <summary>
            /// Empty when nothing was ever added, because the root node then does not exist. Marks
            /// are cleared afterwards so a later call sorts again from scratch.
            /// </summary>
            public List<string> SortedItems()
            {
                var result = new List<string>();
                if (AdjacencyList.TryGetValue(InitialNodeName, out var initialNode))
                {
                    Visit(initialNode, result);
                    ClearAllNodeMarkings();
                }

                return result;
            }

            private void ClearAllNodeMarkings()
            {
                foreach (var node in AdjacencyList.Values)
                {
                    node.Marked = false;
                    node.Temporary = false;
                }
            }

            private void Visit(Node n, List<string> result)
            {
                // A Temporary node is on the current path, so reaching it again closes a cycle and
                // that edge is skipped.
                if (n.Temporary)
                {
                    return;
                }

                if (!n.Marked)
                {
                    n.Temporary = true;
                    // Successors go in ascending edge count, so the most often seen one finishes
                    // last and is prepended nearest the front. Example: lists [a, b, c], [a, c]
                    // and [b, c] give root to a twice and root to b once; b is visited first and
                    // yields [b, c], then a is prepended, giving [a, b, c].
                    foreach (var node in n.Adjacents.OrderBy(a => a.Value)
                        .Select(kvp => kvp.Key))
                        Visit(node, result);
                    n.Marked = true;
                    n.Temporary = false;

                    // The root is the empty string and is left out, so an item equal to the empty
                    // string is dropped as well.
                    if (n.Value != InitialNodeName)
                    {
                        result.Insert(0, n.Value);
                    }
                }
            }

            private class Node
            {
                public Node(string value)
                {
                    Value = value;
                    Adjacents = new Dictionary<Node, int>();
                }

                public string Value { get; private set; }
                public bool Temporary { get; set; }
                public bool Marked { get; set; }
                /// <summary>
                /// Maps each successor to its edge count; Graph keeps one Node per string, so keys
                /// match by node identity.
                /// </summary>
                public Dictionary<Node, int> Adjacents { get; private set; }

                internal void AddAdjacent(Node adjacent)
                {
                    if (!Adjacents.TryGetValue(adjacent, out int val))
                    {
                        Adjacents[adjacent] = 1;
                    }
                    else
                    {
                        Adjacents[adjacent] = val + 1;
                    }
                }
            }
        }
    }
}
