using System.Collections.Concurrent;

namespace Carbon.Templating
{
    // Least Recently Used (LRU) cache that has a capacity.
    // Determines which elements were used last.
    public sealed class LRUCache<K, V>
    {
        /// <summary>
        /// Keyed lookup is concurrent, but the linked list order is only changed under _sync.
        /// </summary>
        private readonly ConcurrentDictionary<K, Node> nodes;

        private Node head;
        private Node tail;

        private readonly object _sync = new object();

        /// <summary>
        /// Capacity is not validated; with zero or less, every add first evicts the tail.
        /// </summary>
        public LRUCache(int capacity= 1000)
        {
            nodes        = new ConcurrentDictionary<K, Node>();
            this.Capacity = capacity;
        }

        public int Capacity { get; }

        /// <summary>
        /// Returns the value for the key and moves its node to the head.
        /// </summary>
        public bool TryGetValue(K key, out V value)
        {
            // Get from dictionary
            if (!nodes.TryGetValue(key, out Node node))
            {
                value = default;
                return false;
            }

            MakeHead(node);

            // Set the value
            value = node.Value;
            return true;
        }

        /// <summary>
        /// Adds a new node at the head of the list.
        /// </summary>
        public bool TryAdd(K key, V value)
        {
            // An existing key is left in place with its old value; Update replaces it.
            if (nodes.ContainsKey(key))
            {
                return false;
            }

            // When full, exactly one tail node is evicted before the new node is added.
            if (nodes.Count >= Capacity)
            {
                // Remove from list and dictionary
                lock (_sync)
                {
                    // Delink moves tail to the previous node, so the evicted node is kept first.
                    var evicted = tail;
                    Delink(evicted);
                    nodes.TryRemove(evicted.Key, out _);
                }
            }
            
            // A fresh node is created so the list never shares links with an evicted or replaced
            // node.
            var node = new Node(key, value);
            
            if (nodes.TryAdd(key, node))
            {
                // Only a node that won the dictionary insert is linked into the list.
                MakeHead(node);
                return true;
            }

            return false;
        }

        public void Update(K key, V value)
        {
            // Is already in the cache
            if (nodes.TryGetValue(key, out Node existingNode))
            {
                lock (_sync)
                {
                    Delink(existingNode);
                    nodes.TryRemove(existingNode.Key, out _);
                }
            }

            // TryAdd then puts the new value at the head as the most recently used entry.
            TryAdd(key, value);
        }

        /// <summary>
        /// The head check runs outside the lock; an early return only skips moving a node that is
        /// already first.
        /// </summary>
        private void MakeHead(Node node)
        {
            // If the node is already the head
            if (head == node)
            {
                return;
            }

            lock (_sync)
            {   
                // Remove from current place
                Delink(node);

                // Add to front
                node.Prev = null;
                node.Next = head;

                // On an empty list head is null, so the node becomes both head and tail.
                if (head != null)
                {
                    head.Prev = node;
                }

                head = node;

                // Update tail if tail is not yet set
                if (tail == null)
                {
                    tail = head;
                }
            }
        }

        // Remove from current place
        private void Delink(Node node)
        {
            Node prev = node.Prev;
            Node next = node.Next;

            // Neighbours are relinked around the node; the node's own Prev and Next are left for
            // the caller to reset.
            if (next != null)
            {
                next.Prev = node.Prev;
            }

            if (prev != null)
            {
                prev.Next = node.Next;
            }
            
            if (head == node)
            {
                head = next;
            }

            if (tail == node)
            {
                tail = prev;
            }
        }

        private sealed class Node
        {
            public Node(K key, V value)
            {
                Key   = key;
                Value = value;
            }

            public K Key { get; }
            public V Value { get; }

            public Node Next { get; set; }
            public Node Prev { get; set; }
        }
    }
}
