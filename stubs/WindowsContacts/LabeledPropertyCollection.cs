// Stand-in for Windows Contacts (Microsoft.Communications.Contacts), written for this project:
// the labeled collections of a contact (ILabeledPropertyCollection<T>, ILabelCollection), as typed views over
// the contact's array nodes. A label lookup wants every given label (case-insensitive) and prefers a node
// that is also "Preferred"; Default is the "Preferred" node, else the first.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Communications.Contacts
{
    public class LabeledPropertyCollection<T>
    {
        private const string PreferredLabel = "Preferred";
        private readonly Contact _contact;
        private readonly string _collection;
        private readonly Func<ContactNode, T> _read;
        private readonly Action<ContactNode, T> _write;

        internal LabeledPropertyCollection(Contact contact, string collection, Func<ContactNode, T> read, Action<ContactNode, T> write)
        {
            _contact = contact;
            _collection = collection;
            _read = read;
            _write = write;
        }

        public int Count
        {
            get { return Nodes.Count; }
        }

        public T this[int index]
        {
            get { return _read(Nodes[index]); }
        }

        public T this[string label]
        {
            get { return Get(label); }
            set { Set(value, label); }
        }

        public T this[string label1, string label2]
        {
            get { return Get(label1, label2); }
        }

        public T Default
        {
            get { return Get(); }
            set
            {
                ContactNode node = Find() ?? NewNode();
                _write(node, value);
                foreach (ContactNode other in Nodes)
                {
                    other.Labels.RemoveAll(l => string.Equals(l, PreferredLabel, StringComparison.OrdinalIgnoreCase));
                }
                node.Labels.Add(PreferredLabel);
            }
        }

        public void Add(T item, params string[] labels)
        {
            _write(NewNode(labels), item);
        }

        public void Clear()
        {
            _contact.Nodes.RemoveAll(n => n.Collection == _collection);
        }

        public LabelCollection GetLabelsAt(int index)
        {
            return new LabelCollection(Nodes[index].Labels);
        }

        private List<ContactNode> Nodes
        {
            get { return _contact.Nodes.Where(n => n.Collection == _collection).ToList(); }
        }

        private ContactNode Find(params string[] labels)
        {
            List<ContactNode> matches = Nodes.Where(n => labels.All(l => new LabelCollection(n.Labels).Contains(l))).ToList();
            return matches.FirstOrDefault(n => new LabelCollection(n.Labels).Contains(PreferredLabel)) ?? matches.FirstOrDefault();
        }

        private T Get(params string[] labels)
        {
            ContactNode node = Find(labels);
            return node == null ? default(T) : _read(node);
        }

        private void Set(T value, params string[] labels)
        {
            _write(Find(labels) ?? NewNode(labels), value);
        }

        private ContactNode NewNode(params string[] labels)
        {
            ContactNode node = new ContactNode(_collection);
            node.Labels.AddRange(labels);
            _contact.Nodes.Add(node);
            return node;
        }
    }

    /// <summary>
    /// The labels of one node; compared case-insensitively.
    /// </summary>
    public class LabelCollection
    {
        private readonly List<string> _labels;

        internal LabelCollection(List<string> labels)
        {
            _labels = labels;
        }

        public bool Add(string label)
        {
            if (Contains(label))
            {
                return false;
            }
            _labels.Add(label);
            return true;
        }

        public bool Contains(string label)
        {
            return _labels.Any(l => string.Equals(l, label, StringComparison.OrdinalIgnoreCase));
        }
    }
}
