using Microsoft.EntityFrameworkCore;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Email;
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Aldator.Modules.WebService.ServiceLayer.Invitation;

/// <summary>
/// Hands out organization invitation codes and answers them. The caller stores the code on the
/// pending membership (AccountOrganization); accepting marks that membership accepted, declining
/// removes it.
/// </summary>
public class InvitationService : IInvitationService
{
    private readonly DataContext _context;
    private readonly IEmailNotifier _emailNotifier;

    public InvitationService(DataContext dataContext, IEmailNotifier emailNotifier)
    {
        _context = dataContext;
        _emailNotifier = emailNotifier;
    }

    public string SendInvitation(string orgName, string memberName, bool sendEmail)
    {
        var invitationCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

        if (sendEmail)
        {
            _emailNotifier.SendEmailToEndUserAsync($"Invitation to join {orgName}",
                $"You have been invited to join the {orgName} AldaTor Active Caching Service (TM) organization. Your invitation code is {invitationCode}.", memberName);
        }

        return invitationCode;
    }

    public void AcceptInvitation(string invitationCode, string memberName)
    {
        var membership = GetInvitation(invitationCode, memberName);
        membership.InvitationStatus = InvitationStatus.Accepted;
        _context.SaveChanges();
    }

    public void DeclineInvitation(string invitationCode, string memberName)
    {
        var membership = GetInvitation(invitationCode, memberName);
        _context.AccountOrganizations.Remove(membership);
        _context.SaveChanges();
    }

    private AccountOrganization GetInvitation(string invitationCode, string memberName)
    {
        var membership = _context.AccountOrganizations
            .Include(ao => ao.Account)
            .SingleOrDefault(ao => ao.InvitationCode == invitationCode);

        if (membership == null || membership.Account.AccountName != memberName)
        {
            throw new InvalidOperationException($"No invitation {invitationCode} found for {memberName}.");
        }

        return membership;
    }
}
