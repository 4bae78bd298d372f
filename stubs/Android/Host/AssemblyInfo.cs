// The device reads the stand-in's internal view and dialog state to show and drive the screen.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Device")]
