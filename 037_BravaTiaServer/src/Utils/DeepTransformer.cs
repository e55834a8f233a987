/*
 * Turns NHibernate result rows into TEntity objects and lets dotted aliases such as "Owner.Name"
 * fill nested properties. Plain aliases go to NHibernate's alias-to-bean transformer. Dotted
 * aliases are hidden from that step and then written by reflection, which walks the property chain
 * and creates missing intermediate objects. List transformation is handed straight to the
 * alias-to-bean transformer.
 */
using NHibernate.Transform;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Utils
{
    public class DeepTransformer<TEntity> : IResultTransformer
        where TEntity : class
    {
        public object TransformTuple(object[] tuple, String[] aliases)
        {
            List<String> aliasesList = new List<String>(aliases);
            // The copy keeps its positions aligned with the tuple. Dotted entries are nulled in
            // the copy only, so the alias-to-bean step gets no name for those columns, while the
            // original list still gives their index.
            List<String> realAliasesList = new List<String>(aliasesList);
            List<string> complexAliases = new List<string>();

            for (int i = 0; i < aliasesList.Count; i++)
            {
                string alias = aliasesList[i];
                if (alias.Contains('.'))
                {
                    complexAliases.Add(alias);
                    realAliasesList[i] = null;
                }
            }

            object result =
                NHibernate.Transform.Transformers.AliasToBean<TEntity>()
                    .TransformTuple(tuple, realAliasesList.ToArray());

            // This must run after the bean exists, because it writes into the object that the
            // previous step created.
            this.TransformPersistentChain(tuple, complexAliases, result, aliasesList);

            return result;
        }

        protected virtual void TransformPersistentChain(
            object[] tuple, 
            List<String> complexAliases, 
            object result,
            List<string> list)
        {
            TEntity obj = result as TEntity;
            foreach (String alias in complexAliases)
            {
                // IndexOf returns the first occurrence, so if the same dotted alias appears twice,
                // both passes read the first column.
                int index = list.IndexOf(alias);
                object value = tuple[index];

                // Null values are skipped entirely, so intermediate objects are not created for
                // them.
                if (null != value)
                {
                    String[] parts = alias.Split('.');
                    String propertyName = parts[0];

                    System.Reflection.PropertyInfo pi =
                        obj.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    object val = obj;
                    // Example: "Owner.Address.City" starts at obj.Owner. It creates Owner if null
                    // and moves to Owner's Address, then creates Address if null and moves to its
                    // City property. The value is finally set on the Address instance.
                    for (int i = 1; i < parts.Length; i++)
                    {
                        propertyName = parts[i];

                        object curVal = pi.GetValue(val, null);
                        if (null == curVal)
                        {
                            // A missing intermediate object needs a parameterless constructor on
                            // the property's declared type.
                            curVal = Activator.CreateInstance(pi.PropertyType);
                            pi.SetValue(val, curVal, null);
                        }

                        pi = pi.PropertyType.GetProperty(propertyName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        val = curVal;
                    }

                    // If the last object in the chain is a dictionary, the final alias part is
                    // used as the key instead of a property name.
                    IDictionary idictionary = val as IDictionary;
                    if (idictionary != null)
                        idictionary[propertyName] = value;
                    else
                        pi.SetValue(val, value, null);
                }
            }
        }

        public IList TransformList(IList collection)
        {
            return NHibernate.Transform.Transformers.AliasToBean<TEntity>().TransformList(collection);
        }
    }
}
