/*
 * Three plain enumerations shared across the namespace, with no logic.
 */
namespace JumpKeys;

enum DropKind { Cancel, Insert, Replace, Swap }

enum Edge { Top, Bottom, Left, Right }
enum BarMode { Docked, AutoHide, Overlay }
