/*
 * Marks a class whose static Build method MapKit's discovery calls.
 */
using System;

namespace JJKCards.Maps;

[AttributeUsage(AttributeTargets.Class)]
internal sealed class MapKitDataAttribute : Attribute { }
