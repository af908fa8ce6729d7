/*
 * Sends organization invitations, returning a string, and lets a member accept or decline one by
 * invitation code.
 */
namespace Aldator.Modules.WebService.ServiceLayer.Invitation;

public interface IInvitationService
{
    string SendInvitation(string orgName, string memberName, bool sendEmail);
    void AcceptInvitation(string invitationCode, string memberName);
    void DeclineInvitation(string invitationCode, string memberName);
}
