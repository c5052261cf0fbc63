// Stand-in for the outside library Zalrevel.Events.Models, which can't be had: the event models
// that the program hands to the event service. Only the members that the program uses.

namespace Zalrevel.Events.Models.Enums
{
    public enum AppEndCause
    {
        NormalEnding
    }
}

namespace Zalrevel.Events.Models.Common
{
    /// <summary>Extra data sent with an event; the program sends none.</summary>
    public class Context
    {
    }
}
