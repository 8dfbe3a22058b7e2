/*
 * Three modes of window input: disabled, seeking or inspecting.
 */
using Godot;

public enum WindowInputMode
{
    Disabled,
    Seeking,
    Inspecting
}
