// Stand-in for the Godot engine: its variant collections.
using System.Collections.Generic;

namespace Godot.Collections;

public class Array : List<Variant> { }

public class Dictionary : Dictionary<Variant, Variant> { }
