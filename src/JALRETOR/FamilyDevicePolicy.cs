/*
 * Policy reply shape, checked field by field in the client's Poll.
 */
namespace JALRETOR;

internal sealed record FamilyDevicePolicy(
    string Id,
    string ChildId,
    string Name,
    int DailyMinutes,
    bool Paused,
    string[] ApprovedApps,
    int Revision,
    string EnforcementStatus);
