/*
 * Holds one value and notifies every registered owner by calling OnPropertyChanged with the
 * property's name whenever Value is set. Owners are only ever added, never removed.
 */
using System;
using System.Collections.Generic;

namespace Server.Installer.Bootstrapper.Core.Fundamentals
{
    public class SharedProperty<T>
    {
        private List<PropertyNotifyBase> _owners = new List<PropertyNotifyBase>();
        private string _name;

        public SharedProperty(string name, T value = default)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            this._name = name;
            this._value = value;
        }

        private T _value;

        public T Value
        {
            get => _value;
            // No equality check is made, so setting the same value still notifies. Owners are
            // notified in the order they were added, and an owner added twice is notified twice.
            set
            {
                _value = value;
                _owners.ForEach(owner => owner.OnPropertyChanged(_name));
            }
        }

        public void AddOwner(PropertyNotifyBase owner)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }
            _owners.Add(owner);
        }
    }
}
