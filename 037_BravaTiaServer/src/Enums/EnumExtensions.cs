/*
 * Enum helpers that read a member's [Description] text, falling back to its name, and split a
 * flags value into its defined members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BravaTia.Server.Enums
{
    public static class EnumExtensions
    {
        public static string Description(this Enum enumValue)
        {
            object[] attrs = (enumValue.GetType()).GetField(enumValue.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            return (attrs.Length > 0) ? ((DescriptionAttribute)attrs[0]).Description : enumValue.ToString();
        }

        /// <summary>
        /// Zero-valued members always match. With None=0, A=1, B=2 and AB=3, the input A|B yields
        /// None, A, B and AB.
        /// </summary>
        public static List<Enum> GetFlags(this Enum input) => Enum.GetValues(input.GetType()).Cast<Enum>().Where(input.HasFlag).ToList();
    }
}
