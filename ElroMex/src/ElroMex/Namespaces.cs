// Namespaces the game imports but takes nothing from. Declaring each here lets the using directives
// resolve; a type that belongs to one of them is declared in its own file.
namespace ElroMex.Combat { }
namespace ElroMex.Core.PerformanceProfiling { }
namespace ElroMex.DataManagement { }
namespace ElroMex.DigitalRuby.RainMaker { }
namespace ElroMex.Events { }
namespace ElroMex.GameState { }
namespace ElroMex.Managers { }
namespace ElroMex.ManualSystemUpdating { }
namespace ElroMex.Messaging { }
namespace ElroMex.Miscellaneous { }
namespace ElroMex.NetworkWrappers { }
namespace ElroMex.PGA { }
namespace ElroMex.Player { }
namespace ElroMex.SchedulingJobs { }
namespace ElroMex.Scriptable { }
namespace ElroMex.TeamBased { }
namespace ElroMex.Ticks { }
namespace ElroMex.Utils { }
namespace ElroMex.VN { }
