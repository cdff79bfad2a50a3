/*
 * Circular doubly linked list built around a sentinel head node whose value is default(T); an
 * empty list is just the head linked to itself. PushTop appends at the tail, just before the head,
 * and returns the node so callers can keep it as a cursor. MoveNext and MovePrev step such a
 * cursor by ref and return false when it lands on the head, where its value is default(T).
 */
using System;
using System.Collections.Generic;

namespace ChangeBalances.Cache
{
    public class DoubleLinkedList<T> : IEnumerable<T>
    {
        private Node<T> _head = new Node<T> (default(T));
        public bool IsEmpty
        {
            get { return this._head.next == this._head; }
        }


        public Node<T> PushTop (T value)
        {
            var link = new Node<T> (value);
            this.PushTop (link);
            return link;
        }

        public void PushTop (Node<T> link)
        {
            // Inserting before the head puts the node at the end, so forward enumeration yields
            // values in push order.
            this.InsertBefore (link, this._head);
        }

        public Node<T> InsertBefore (T value, Node<T> pos)
        {
            var link = new Node<T> (value);
            this.InsertBefore (link, pos);
            return link;
        }
        
        private void InsertBefore (Node<T> link, Node<T> pos)
        {
            // posBefore is saved before pos.prev is overwritten. Example: in head↔A, inserting B
            // before head places B between A and head, giving head, A, B.
            var posBefore = pos.prev;
            link.next = pos;
            link.prev = posBefore;
            pos.prev = link;
            posBefore.next = link;
        }

        public Node<T> Pop ()
        {
            if (this.IsEmpty)
            {
                throw new Exception ("Не возможно вытолкнуть элемент из пустого списка");
            }
            // Removes the node just before the head, which is the end PushTop appends to.
            Node<T> link = this._head.prev;
            return this.Splice (link);
        }

        public Node<T> Splice (Node<T> node)
        {
            // Исключает внутренний элемент из списка
            node.prev.next = node.next;
            node.next.prev = node.prev;
            // The detached node keeps null links, so stepping from it with MoveNext or MovePrev
            // throws NullReferenceException.
            node.prev = node.next = null;
            return node;
        }

        public IEnumerator<T> GetEnumerator ()
        {
            var current = this._head.next;
            while (current != this._head)
            {
                yield return current.value;
                current = current.next;
            }
        }

        public IEnumerator<T> GetReverseEnumerator ()
        {
            var current = this._head.prev;
            while (current != this._head)
            {
                yield return current.value;
                current = current.prev;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
        {
            return this.GetEnumerator ();
        }

        public T FirstValue ()
        {
            // For a reference type T, an empty list gives null.
            if (IsEmpty)
                return default(T);
            else
                return _head.next.value;
        }

        public bool MoveNext (ref Node<T> node)
        {
            node = node.next;
            return !IsHead (node);
        }

        public bool HasNext(Node<T> node)
        {
            return node.next != _head;
        }

        public bool MovePrev(ref Node<T> node)
        {
            node = node.prev;
            return !IsHead(node);
        }

        public bool HasPrev(Node<T> node)
        {
            return node.prev != _head;
        }

        public bool IsHead (Node<T> node)
        {
            return node == _head;
        }
    }

    public class Node<T>
    {
        public Node (T value)
        {
            this.value = value;
            // A fresh node is a ring of one; the list's head relies on this to start out empty.
            this.next = this.prev = this;
        }

        public T value { get; set; }
        public Node<T> prev { get; set; }
        public Node<T> next { get; set; }
    }
}
