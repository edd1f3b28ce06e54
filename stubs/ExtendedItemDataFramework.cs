// A small working replacement for the extended item data that another mod keeps on each item: named
// components, each saved as text in the item's m_customData under its type, and read back from there.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ExtendedItemDataFramework
{
    public static class ExtendedItemDataExtensions
    {
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, ExtendedItemData> s_extended = new();

        /// <summary>The item's one extended data, built on first use from what Save left in m_customData.</summary>
        public static ExtendedItemData Extended(this ItemDrop.ItemData item) =>
            s_extended.GetValue(item, data => new ExtendedItemData(data));
    }

    public class ExtendedItemData
    {
        private readonly ItemDrop.ItemData m_item;
        private readonly List<BaseExtendedItemComponent> m_components = new();
        private readonly HashSet<string> m_removed = new();

        public ExtendedItemData(ItemDrop.ItemData item)
        {
            m_item = item;
            foreach (var (key, data) in item.m_customData)
            {
                if (Type.GetType(key) is not { } type || !type.IsSubclassOf(typeof(BaseExtendedItemComponent))) continue;
                BaseExtendedItemComponent component = Attach((BaseExtendedItemComponent)Activator.CreateInstance(type));
                component.Deserialize(data);
            }
        }

        private BaseExtendedItemComponent Attach(BaseExtendedItemComponent component)
        {
            component.ItemData = this;
            m_components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : BaseExtendedItemComponent => m_components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : BaseExtendedItemComponent, new() => (T)Attach(new T());

        public void RemoveComponent<T>() where T : BaseExtendedItemComponent
        {
            m_components.RemoveAll(component => component is T);
            m_removed.Add(typeof(T).AssemblyQualifiedName);
        }

        public void Save()
        {
            foreach (string key in m_removed) m_item.m_customData.Remove(key);
            m_removed.Clear();
            foreach (BaseExtendedItemComponent component in m_components)
                m_item.m_customData[component.GetType().AssemblyQualifiedName] = component.Serialize();
        }
    }

    public abstract class BaseExtendedItemComponent
    {
        internal ExtendedItemData ItemData;

        public abstract string Serialize();
        public abstract void Deserialize(string data);
        public abstract BaseExtendedItemComponent Clone();

        public void Save() => ItemData.Save();
    }
}
