/*
 * Names the two payload kinds, a launcher and a guard pilot, as an enum with no logic.
 */
namespace JALRETOR;
enum ChildPayloadKind { Launcher, GuardPilot }
