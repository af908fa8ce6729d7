/*
 * Sends plain-text email through Microsoft Graph, signing in with Azure AD client-secret
 * credentials. The constructor checks the configuration first. If any required value is blank, it
 * creates no Graph client and only logs a warning, and IsConfigured and ConfigurationErrors expose
 * that outcome. Both public send methods, one for the fixed recipient list from the configuration
 * and one for caller-supplied addresses, go through the same private sender, which skips sending
 * when there are no recipients or no client.
 */
using Azure.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.SendMail;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.Email
{
    public class EmailNotifier : IEmailNotifier
    {
        /// <summary>
        /// Stays null when the configuration is incomplete. SendEmailAsync then returns without
        /// sending or logging.
        /// </summary>
        private GraphServiceClient _graphClient;
        /// <summary>
        /// Stays null when the configuration is incomplete or Recipients is null.
        /// SendEmailToAldatorAsync then only logs "No recipients specified".
        /// </summary>
        private List<Recipient> _aldatorRecipients;
        private readonly string _fromUser;
        private bool _missingConfiguration;

        public bool IsConfigured
        {
            get
            {
                return !_missingConfiguration;
            }
        }

        public List<string> ConfigurationErrors
        {
            get
            {
                return _configurationErrors;
            }
        }

        private List<string> _configurationErrors { get; set; } = new List<string>();
        private ILogger<EmailNotifier> _logger;

        // Inject configuration in the constructor. How you get the configuration is
        // your choice.
        public EmailNotifier(EmailNotifierConfig config,
                             ILogger<EmailNotifier> logger)
        {
            _logger = logger;
            // A null config throws here, before any field is set. An incomplete config does not
            // throw.
            CheckConfig(config);

            if (!_missingConfiguration)
            {
                var clientSecretCredential = new ClientSecretCredential(
                                                    config.Office365ActiveDirectoryTenantId,
                                                    config.Office365ActiveDirectoryClientId,
                                                    config.Office365ActiveDirectoryClientSecret);

                _graphClient = new GraphServiceClient(clientSecretCredential);
                _fromUser = config.FromEmailAddress;
                InitializeAldatorRecipients(config);
            }
            else
            {
                _logger.LogWarning("EmailNotifier component is not configured.");
            }
        }

        private void CheckConfig(EmailNotifierConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // All four checks run and none returns early, so every missing value is recorded. For
            // example, a blank ClientId and a blank FromEmailAddress give two messages.
            _configurationErrors.Clear();
            _missingConfiguration = false;

            if (string.IsNullOrWhiteSpace(config.Office365ActiveDirectoryClientId))
            {
                _configurationErrors.Add("EmailNotifier's ClientId for Office365 AzureAD has not been set.");
                _missingConfiguration = true;
            }
            if (string.IsNullOrWhiteSpace(config.Office365ActiveDirectoryTenantId))
            {
                _configurationErrors.Add("EmailNotifier's TenantID that identifies our Office365 AzureAD has not been set.");
                _missingConfiguration = true;
            }
            // A secret that still contains the placeholder text "USER SECRETS" counts as unset.
            if (string.IsNullOrWhiteSpace(config.Office365ActiveDirectoryClientSecret) || config.Office365ActiveDirectoryClientSecret.Contains("USER SECRETS"))
            {
                _configurationErrors.Add("EmailNotifier's ClientSecret for Office365 AzureAD has not been set.");
                _missingConfiguration = true;
            }
            if (string.IsNullOrWhiteSpace(config.FromEmailAddress))
            {
                _configurationErrors.Add("EmailNotifier's FromAddress has not been set.");
                _missingConfiguration = true;
            }
        }

        private void InitializeAldatorRecipients(EmailNotifierConfig config)
        {
            if (config.Recipients != null)
            {
                var recipientsSplit = config.Recipients.Split(';');
                _aldatorRecipients = new List<Recipient>(recipientsSplit.Length);
                foreach (string address in recipientsSplit)
                {
                    if (!string.IsNullOrWhiteSpace(address))
                    {
                        EmailAddress emailAddress = new EmailAddress
                        {
                            Address = address.Trim()
                        };
                        Recipient recipient = new Recipient
                        {
                            EmailAddress = emailAddress
                        };
                        _aldatorRecipients.Add(recipient);
                    }
                }
            }
        }

        public Task SendEmailToAldatorAsync(string subject, string emailBody)
        {
            return SendEmailAsync(subject, emailBody, _aldatorRecipients);
        }

        public Task SendEmailToEndUserAsync(string subject, string emailBody, params string[] to)
        {
            // A null array throws with the parameter name as the message. Blank entries are
            // filtered out below.
            if (to == null) throw new ArgumentException(nameof(to));

            // This is a lazy query, enumerated once by Any() and again by ToList(). If every
            // address is blank, the method throws instead of sending.
            var recipients = to
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => new Recipient { EmailAddress = new EmailAddress { Address = s.Trim() } });

            if (!recipients.Any())
            {
                throw new ArgumentException("Recipient email address is empty.", nameof(to));
            }

            return SendEmailAsync(subject, emailBody, recipients.ToList());
        }

        private async Task SendEmailAsync(string subject, string emailBody, List<Recipient> toRecipients)
        {
            // This guard covers the configured list, which may be null or empty, and returns a
            // completed task without sending.
            if (toRecipients == null || toRecipients.Count == 0)
            {
                _logger.LogWarning("No recipients specified");
                return;
            }

            var message = new Message
            {
                Subject = subject,
                Body = new ItemBody
                {
                    ContentType = BodyType.Text,
                    Content = emailBody
                },
                ToRecipients = toRecipients
            };


            var requestBody = new SendMailPostRequestBody
            {
                Message = message,
            };

            // The mail is posted as the configured from user. With no client, the call completes
            // silently.
            if (_graphClient != null)
            {
                await _graphClient.Users[_fromUser].SendMail.PostAsync(requestBody);
            }
        }
    }
}
