/*
 * Maps a Description attribute text back to an eTributacaoICMS member by reflecting over each enum
 * field and comparing the text exactly, with case mattering.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace NFModelo62_lib.ItemNF.Impostos
{
    public static class eTributacaoICMSExtensions
    {
        public static eTributacaoICMS GetValueFromDescription(string description)
        {
            foreach (eTributacaoICMS value in Enum.GetValues(typeof(eTributacaoICMS)))
            {
                DescriptionAttribute attribute =
                    Attribute.GetCustomAttribute(typeof(eTributacaoICMS).GetField(value.ToString()), typeof(DescriptionAttribute))
                    as DescriptionAttribute;

                if (attribute != null && attribute.Description == description)
                    return value;
            }

            // Reached when no description matches, so an unknown text cannot be told apart from a
            // real INTEGRAL match.
            return eTributacaoICMS.INTEGRAL;
        }
    }
}
