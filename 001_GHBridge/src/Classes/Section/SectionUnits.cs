/*
 * Converts between five Rhino unit systems and their short codes; anything else maps to meters in
 * both directions.
 */
using System;
using Rhino;

namespace GH_Bridge.Classes.Section
{
    internal static class SectionUnits
    {
        public static string ToCode(UnitSystem unit) => unit switch
        {
            UnitSystem.Meters => "m",
            UnitSystem.Centimeters => "cm",
            UnitSystem.Millimeters => "mm",
            UnitSystem.Feet => "ft",
            UnitSystem.Inches => "in",
            _ => "m"
        };

        /// <summary>
        /// Trims and lowercases first, so " MM " gives millimeters; null gives meters.
        /// </summary>
        public static UnitSystem Parse(string? code) => code?.Trim().ToLowerInvariant() switch
        {
            "m" => UnitSystem.Meters,
            "cm" => UnitSystem.Centimeters,
            "mm" => UnitSystem.Millimeters,
            "ft" => UnitSystem.Feet,
            "in" => UnitSystem.Inches,
            _ => UnitSystem.Meters
        };
    }
}
