using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.ServiceLayer.Organization;
using Aldator.Modules.WebService.ServiceLayer.ModuleSchema;
using Aldator.Modules.WebService.ServiceLayer.Module;
using Aldator.Modules.WebService.ServiceLayer.Deployment;
using OpenAI.Chat;

namespace Aldator.Modules.WebService.ServiceLayer.AiAssistant
{
    /// <summary>
    /// Contains all the methods for retrieving and updating AI Assistant settings, logging anomalies 
    /// in the AI Assistant Log, and also querying and clearing items in the AI Notifications log
    /// </summary>
    public class AiAssistantService : IAiAssistantService
    {
        private DataContext _context;
        private IOrganizationService _orgService; 
        private IModuleSchemaService _moduleSchemaService;
        private IModuleService _moduleService;
        private IConfiguration _configuration;
        private string _aiModelName;
        private static string _systemPrompt;
        private static string _generalChatPrompt;
        private static string _queryPrompt;
        private static string _chartPrompt;
        static AiAssistantService()
        {
            try
            {
                string aiPromptDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AiAssistant/Prompts");
                // Read the contents of the text files into strings
                _systemPrompt = System.IO.File.ReadAllText(Path.Combine(aiPromptDirectory, "SystemPrompt.txt"));
                _generalChatPrompt = System.IO.File.ReadAllText(Path.Combine(aiPromptDirectory, "GeneralChatPrompt.txt"));
                _queryPrompt = System.IO.File.ReadAllText(Path.Combine(aiPromptDirectory, "QueryPrompt.txt"));
                _chartPrompt = System.IO.File.ReadAllText(Path.Combine(aiPromptDirectory, "ChartPrompt.txt"));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading text files: " + ex.Message);
            }
        }

        private static void EnsurePromptsLoaded(string prompt)
        {
            if (_systemPrompt == null || prompt == null)
            {
                throw new Exception("The AI prompt files could not be loaded. Please check the AiAssistant/Prompts directory.");
            }
        }

        public AiAssistantService(DataContext context, IOrganizationService orgService, IModuleSchemaService moduleSchemaService,
           IModuleService moduleService, IConfiguration configuration)
        {
            _context = context;
            _orgService = orgService;
            _moduleSchemaService = moduleSchemaService;
            _moduleService = moduleService;
            _configuration = configuration;
            _aiModelName = _configuration.GetValue<string>("AiModelName");
        }
        /// <summary>
        /// Add or update the settings for the AI Assistant for the provided deployment name
        /// </summary>
        /// <param name="userName">name of the caller</param>
        /// <param name="orgName">name of the organization</param>
        /// <param name="deploymentName">name of the deployment</param>
        /// <param name="settings">AI Assistant settings</param>
        public void AddOrUpdateSettings(string userName, string orgName, string deploymentName, AiAssistantSettings settings)
        {
            var deployment = GetDeployment(userName, orgName, deploymentName);

            AddOrUpdateSettings(settings, deployment);
        }

        /// <summary>
        /// Add or update the settings for the AI Assistant for the provided deployment external key
        /// </summary>
        /// <param name="userName">name of the caller</param>
        /// <param name="externalDeploymentKey">the deployment external key</param>
        /// <param name="settings">AI Assistant settings</param>
        public void AddOrUpdateSettings(string userName, ExternalDeploymentKey externalDeploymentKey, AiAssistantSettings settings)
        {
            var deployment = GetDeployment(userName, externalDeploymentKey);

            AddOrUpdateSettings(settings, deployment);
        }

        /// <summary>
        /// Get the settings for the AI Assistant based on deployment name
        /// </summary>
        /// <param name="userName">name of the caller</param>
        /// <param name="orgName">name of the organization</param>
        /// <param name="deploymentName">the deployment name</param>
        /// <returns>AI Assitiant setttings</returns>
        public AiAssistantSettings GetSettings(string userName, string orgName, string deploymentName)
        {
            var deployment = GetDeployment(userName, orgName, deploymentName);

            return GetSettings(deployment);
        }

        /// <summary>
        /// Get the settings for the AI Assistant based on the external key of the deployment
        /// </summary>
        /// <param name="userName">name of the caller</param>
        /// <param name="externalDeploymentKey">the deployment external key</param>
        /// <returns>AI Assitiant setttings</returns>
        public AiAssistantSettings GetSettings(string userName, ExternalDeploymentKey externalDeploymentKey)
        {
            var deployment = GetDeployment(userName, externalDeploymentKey);

            return GetSettings(deployment);
        }


        /// <summary>
        /// Add a new notification to the AI Notification log. The notification may not be the same as an 
        /// existing notification for the assistant. 
        /// </summary>
        /// <param name="userName">name of the caller</param>
        /// <param name="orgName">name of the organization</param>
        /// <param name="deploymentName">the deployment name</param>
        /// <param name="aiMessageDetails">the arguments to make a new notification</param> 
        public async Task LogAsync(string userName, string orgName, string deploymentName, AiMessageDetails aiMessageDetails)
        {
            var deployment = GetDeployment(userName, orgName, deploymentName);

            await LogAsync(deployment, aiMessageDetails);
        }

        /// <summary>
        ///  Add a new notification to the AI Notification log. 
        ///  The notification may not be the same as an existing notification for the assistant. 
        /// </summary>
        /// <param name="userName">name of the caller</param>
        /// <param name="externalDeploymentKey"> the external deployment key</param>
        /// <param name="aiMessageDetails">the arguments to make a new notification</param>
        public async Task LogAsync(string userName, ExternalDeploymentKey externalDeploymentKey, AiMessageDetails aiMessageDetails)
        {
            var deployment = GetDeployment(userName, externalDeploymentKey);

            await LogAsync(deployment, aiMessageDetails);
        }

        /// <summary>
        /// Get a historical notification log based on the optional parameters. Both the DateTime and ModelName
        /// are optional. If DateTime is not provided, then all entries in the notification log will be returned 
        /// based on the optional model name
        /// 
        /// If ModelName is not provided, then all notifications that all modules have made will be returned
        /// </summary>
        /// <param name="userName">name of the callser</param>
        /// <param name="orgName">name of the organization</param>
        /// <param name="deploymentName">the deployment name</param>
        /// <param name="timestamp"> optional timestamp (DateTime) that provides queries against a timestamp value if provided</param>
        /// <param name="modelName">the optional name of the module to query notifications for</param>
        /// <returns> a list of notifications that are both after the provided timestamp and modelName </returns>
        public IEnumerable<AiMessageDetails> GetAiMessageHistory(string userName, string orgName, string deploymentName,
            DateTimeOffset? timestamp = null, string modelName = null)
        {
            var deployment = GetDeployment(userName, orgName, deploymentName);

            return GetAiMessageHistory(deployment, timestamp, modelName);
        }

        /// <summary>
        /// Get a historical notification log based on the optional parameters. Both the DateTime and ModelName
        /// are optional. If DateTime is not provided, then all entries in the notification log will be returned 
        /// based on the optional model name
        /// 
        /// If ModelName is not provided, then all notifications that all modules have made will be returned
        /// </summary>
        /// <param name="userName">name of the callser</param>
        /// <param name="externalDeploymentKey">the external deployment key</param>
        /// <param name="timestamp"> optional timestamp (DateTime) that provides queries against a timestamp value if provided</param>
        /// <param name="modelName">the optional name of the module to query notifications for</param>
        /// <returns> a log of notifications that are both after the provided timestamp and modelName </returns>
        public IEnumerable<AiMessageDetails> GetAiMessageHistory(string userName, ExternalDeploymentKey externalDeploymentKey,
            DateTimeOffset? timestamp = null, string modelName = null)
        {
            var deployment = GetDeployment(userName, externalDeploymentKey);

            return GetAiMessageHistory(deployment, timestamp, modelName);
        }

        /// <summary>
        /// Queries the AI notification log against the queryName, widgetName, and/or the model name
        /// </summary>
        /// <param name="userName">name of the caller</param>
        /// <param name="externalDeploymentKey">the external deployment key</param>
        /// <param name="modelName">the optional name of the model</param>
        /// <param name="queryName">the optional name of the query</param>
        /// <param name="widgetName">the optional name of the widget</param>
        /// <param name="instanceId">the optional instance id</param>
        /// <param name="property">the optional property name</param>
        /// <param name="groupName">the optional group name</param>
        /// <param name="anomalyStartTime">the optional anomaly start time</param>
        /// <param name="messageType">the optional message type</param>
        /// <returns>a list of AI messages that match every given parameter</returns>
        public IEnumerable<AiMessageDetails> QueryAiMessageHistory(string userName, ExternalDeploymentKey externalDeploymentKey,
            string modelName, string queryName, string widgetName, string instanceId, string property, 
            string groupName, long? anomalyStartTime, AiMessageType? messageType)
        {
            var deployment = GetDeployment(userName, externalDeploymentKey);

            return QueryAiMessageHistory(deployment, modelName, queryName, widgetName, instanceId, property, groupName, 
                anomalyStartTime, messageType);

        }

        /// <summary>
        /// Clear the AI notification log. By default, all notifications from all modules are deleted, 
        /// if the modelname is provided, then all notifications for that model are deleted. 
        /// </summary>
        /// <param name="userName">name of the calling user</param>
        /// <param name="orgName">The name of the organization</param>
        /// <param name="deploymentName">The name of the deployment</param>
        /// <param name="modelName">the name of the model</param>
        public async Task ClearAiMessageHistoryAsync(string userName, string orgName, string deploymentName, string modelName = null)
        {
            var deployment = GetDeployment(userName, orgName, deploymentName);

            await ClearAiMessageHistoryAsync(deployment, modelName);
        }

        /// <summary>
        ///  Clear the AI notification log. By default, all notifications from all modules are deleted, 
        /// if the modelname is provided, then all notifications for that model are deleted. 
        /// </summary>
        /// <param name="userName">name of the calling user</param>
        /// <param name="externalDeploymentKey">The external deployment key</param>
        /// <param name="modelName">the name of the model</param>
        public async Task ClearAiMessageHistoryAsync(string userName, ExternalDeploymentKey externalDeploymentKey, string modelName = null)
        {
            var deployment = GetDeployment(userName, externalDeploymentKey);

            await ClearAiMessageHistoryAsync(deployment, modelName);
           
        }

        public DetectionEnabledQueries GetDetectionEnabledQueries(string username, ExternalDeploymentKey externalDeploymentKey)
        {
            var result = new DetectionEnabledQueries();
            var deployment = GetDeployment(username, externalDeploymentKey);
            _context.Entry(deployment).Collection(d => d.Queries).Load();
            _context.Entry(deployment).Collection(d => d.Widgets).Load();

            if (deployment.Queries != null)
            {
                result.Queries = deployment.Queries.Where(q => q.AnomalyDetectionEnabled).Select(q => q.QueryName);
            }
            else
            {
                result.Queries = new List<string>();
            }

            if (deployment.Widgets != null)
            {
                result.Widgets = deployment.Widgets.Where(q => q.AnomalyDetectionEnabled).Select(q => q.WidgetName);
            }
            else
            {
                result.Widgets = new List<string>();
            }

            return result;
        }

        //helper for public GetDeployment that do externalKey validation
        private Aldator.Modules.WebService.DataLayer.EfClasses.Deployment GetDeployment(String userName, ExternalDeploymentKey externalDeploymentKey)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName cannot be blank", nameof(userName));
            }

            var deploymentService = new DeploymentService(_context);
            return deploymentService.GetDeploymentEntity(userName, externalDeploymentKey);
        }


        //helper for public GetDeployment that do name validation
        private Aldator.Modules.WebService.DataLayer.EfClasses.Deployment GetDeployment(String userName, string orgName, string deploymentName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("userName cannot be blank", nameof(userName));
            }

            if (string.IsNullOrEmpty(deploymentName))
            {
                throw new ArgumentException("deploymentName cannot be blank", nameof(deploymentName));
            }

            var deploymentService = new DeploymentService(_context);
            return deploymentService.GetDeploymentEntity(userName, orgName, deploymentName);
        }

        private void AddOrUpdateSettings(AiAssistantSettings settings, Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment)
        {
            var existingEntry = _context.AiAssistants.Where(ai => ai.DeploymentId == deployment.DeploymentId)
                                                   .FirstOrDefault();

            if (existingEntry != null)
            {
                existingEntry.AiEnabled = settings.AiEnabled;
                existingEntry.ConsentGiven = settings.ConsentGiven;
                existingEntry.DetectionRefreshInterval = settings.DetectionRefreshInterval;
                existingEntry.SaveAnomalyDataIntervalSec = settings.SaveAnomalyDataIntervalSec;
            }
            else
            {
                var newEntry = new Aldator.Modules.WebService.DataLayer.EfClasses.AiAssistant
                {
                    DeploymentId = deployment.DeploymentId,
                    AiEnabled = settings.AiEnabled,
                    ConsentGiven = settings.ConsentGiven,
                    DetectionRefreshInterval = settings.DetectionRefreshInterval,
                    SaveAnomalyDataIntervalSec = settings.SaveAnomalyDataIntervalSec,
                };

                _context.AiAssistants.Add(newEntry);
                deployment.AiAssistant = newEntry;
            }

            _context.SaveChanges();
        }

        private AiAssistantSettings GetSettings(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment)
        {
            _context.Entry(deployment).Reference(d => d.AiAssistant).Load();

            if (deployment.AiAssistant == null)
            {
                return new AiAssistantSettings();
            }

            var settings = new AiAssistantSettings
            {
                AiEnabled = deployment.AiAssistant.AiEnabled,
                ConsentGiven = deployment.AiAssistant.ConsentGiven,
                DetectionRefreshInterval = deployment.AiAssistant.DetectionRefreshInterval,
                SaveAnomalyDataIntervalSec = deployment.AiAssistant.SaveAnomalyDataIntervalSec
            };

            return settings;
        }

        private async Task LogAsync(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment, AiMessageDetails aiMessageDetails)
        {
            var aiAssistant = _context.AiAssistants.Where(a => a.DeploymentId == deployment.DeploymentId)
                                        .FirstOrDefault();

            if (aiAssistant == null)
            {
                throw new Exception("No AI Assistant has been created for this deployment");
            }

            var notificationEntry = new AiNotification
            {
                AiAssistantId = aiAssistant.AiAssistantId,
                Message = aiMessageDetails.Message,
                Type = aiMessageDetails.Type,
                ModuleName = aiMessageDetails.ModuleName,
                QueryName = aiMessageDetails.QueryName,
                WidgetName = aiMessageDetails.WidgetName,
                GroupName = aiMessageDetails.GroupName,
                AnomalyStartTime = aiMessageDetails.AnomalyStartTime, 
                Property = aiMessageDetails.Property,
                Timestamp = aiMessageDetails.Timestamp,
                InstanceId = aiMessageDetails.InstanceId
            };

            await _context.Entry(aiAssistant).Collection(d => d.AiNotifications).LoadAsync();

            if (aiAssistant.AiNotifications.Any(n => n.Equals(notificationEntry)))
            {
                throw new Exception("An entry already exists for these values");
            }

            aiAssistant.AiNotifications.Add(notificationEntry);

            await _context.SaveChangesAsync();
        }

        private IQueryable<AiMessageDetails> QueryAiMessageHistory(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment, string modelName, string queryName,
            string widgetName, string instanceId, string property, string groupName, long? anomalyStartTime, AiMessageType? anomalyType)
        {
            var aiAssistant = _context.AiAssistants.Where(a => a.DeploymentId == deployment.DeploymentId)
                                       .FirstOrDefault();

            if (aiAssistant == null)
            {
                throw new Exception("No AI Assistant has been created for this deployment");
            }

            _context.Entry(aiAssistant).Collection(d => d.AiNotifications).Load();

            if (aiAssistant.AiNotifications != null && aiAssistant.AiNotifications.Any())
            {

                IQueryable<AiNotification> filteredNotifications = aiAssistant.AiNotifications.AsQueryable();

                if (!string.IsNullOrEmpty(modelName))
                {
                    filteredNotifications = filteredNotifications.Where(n => string.Compare(n.ModuleName, modelName, StringComparison.OrdinalIgnoreCase) == 0);
                }

                if (!string.IsNullOrEmpty(queryName))
                {
                    filteredNotifications = filteredNotifications.Where(n => string.Compare(n.QueryName, queryName, StringComparison.OrdinalIgnoreCase) == 0);
                }

                if (!string.IsNullOrEmpty(widgetName))
                {
                    filteredNotifications = filteredNotifications.Where(n => string.Compare(n.WidgetName, widgetName, StringComparison.OrdinalIgnoreCase) == 0);
                }

                if (anomalyStartTime.HasValue)
                {
                    filteredNotifications = filteredNotifications.Where(n => n.AnomalyStartTime == anomalyStartTime.Value);
                }

                if (anomalyType.HasValue)
                {
                    filteredNotifications = filteredNotifications.Where(n => n.Type == anomalyType.Value);
                }

                if (!string.IsNullOrEmpty(instanceId))
                {
                    filteredNotifications = filteredNotifications.Where(n => string.Compare(n.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase) == 0);
                }

                if (!string.IsNullOrEmpty(property))
                {
                    filteredNotifications = filteredNotifications.Where(n => string.Compare(n.Property, property, StringComparison.OrdinalIgnoreCase) == 0);
                }
                if (!string.IsNullOrEmpty(groupName))
                {
                    filteredNotifications = filteredNotifications.Where(n => string.Compare(n.GroupName, groupName, StringComparison.OrdinalIgnoreCase) == 0);
                }

                // Project each AiNotification into an instance of AiMessageDetails
                var projectedResults = filteredNotifications.Select(n => new AiMessageDetails
                {
                    AnomalyStartTime = n.AnomalyStartTime,
                    Message = n.Message,
                    ModuleName = n.ModuleName,
                    QueryName = n.QueryName,
                    WidgetName = n.WidgetName,
                    GroupName = n.GroupName, 
                    Property = n.Property,
                    InstanceId = n.InstanceId,
                    Timestamp = n.Timestamp,
                    Type = n.Type
                });

                return projectedResults.AsQueryable();
            }

            return Enumerable.Empty<AiMessageDetails>().AsQueryable();
        }

        private IQueryable<AiMessageDetails> GetAiMessageHistory(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment, DateTimeOffset? timestamp = null,
            string modelName = null)
        {
            var aiAssistant = _context.AiAssistants.Where(a => a.DeploymentId == deployment.DeploymentId)
                                       .FirstOrDefault();

            if (aiAssistant == null)
            {
                throw new Exception("No AI Assistant has been created for this deployment");
            }

            _context.Entry(aiAssistant).Collection(d => d.AiNotifications).Load();

            IQueryable<AiNotification> filteredNotifications = null;

            if (timestamp.HasValue && modelName != null)
            {
                long timestampAsLong = timestamp.Value.ToUnixTimeMilliseconds();
                
                filteredNotifications = aiAssistant.AiNotifications.Where(n => n.ModuleName == modelName && n.Timestamp > timestampAsLong).AsQueryable();
            }
            else if (!timestamp.HasValue && modelName != null)
            {
                filteredNotifications = aiAssistant.AiNotifications.Where(n => n.ModuleName == modelName).AsQueryable();
            }
            else if (timestamp.HasValue && modelName == null)
            {
                long timestampAsLong = timestamp.Value.ToUnixTimeMilliseconds();
                filteredNotifications = aiAssistant.AiNotifications.Where(n => n.Timestamp > timestampAsLong).AsQueryable();
            }
            else
            {
                filteredNotifications = aiAssistant.AiNotifications.AsQueryable();
            }

            // Project each AiNotification into an instance of AiMessageDetails
            var projectedResults = filteredNotifications.Select(n => new AiMessageDetails
            {
                AnomalyStartTime = n.AnomalyStartTime,
                Message = n.Message,
                ModuleName = n.ModuleName,
                QueryName = n.QueryName,
                WidgetName = n.WidgetName,
                GroupName = n.GroupName,
                Property = n.Property,
                InstanceId = n.InstanceId,
                Timestamp = n.Timestamp, 
                Type = n.Type
            });

            return projectedResults.AsQueryable();
        }

        private async Task ClearAiMessageHistoryAsync(Aldator.Modules.WebService.DataLayer.EfClasses.Deployment deployment, string modelName = null)
        {
            var aiAssistant = _context.AiAssistants.Where(a => a.DeploymentId == deployment.DeploymentId)
                                       .FirstOrDefault();

            if (aiAssistant == null)
            {
                throw new Exception("No AI Assistant has been created for this deployment");
            }

            _context.Entry(aiAssistant).Collection(d => d.AiNotifications).Load();

            if (modelName == null)
            {
                aiAssistant.AiNotifications.Clear();
            }
            else
            {
                var filteredNotification = aiAssistant.AiNotifications.Where(n => n.ModuleName == modelName);
                _context.RemoveRange(filteredNotification);
            }

            await _context.SaveChangesAsync();
        }


        /// <summary>
        /// Generate an AI chat response based on a prompt provided by the user. The response will either be a refused response, 
        /// a chat response or a chat response that suggests a query or chart that may be creatable. 
        /// </summary>
        /// <param name="username">the username of the caller</param>
        /// <param name="externalDeploymentKey">the external key of the deployment</param>
        /// <param name="externalOrgKey">the external key of the organization</param>
        /// <param name="modelName">the name of the model</param>
        /// <param name="prompt">the user prompt</param>
        /// <exception cref="Exception">throws an exception if an Open AI API Key is not available,
        /// the AI client did not generate a response, or any other LLM error</exception>
        AiChatResponse IAiAssistantService.GenerateAiChatResponse(string username, ExternalDeploymentKey externalDeploymentKey,
            ExternalOrganizationKey externalOrgKey, string modelName, AiPrompt prompt)
        {
            EnsurePromptsLoaded(_generalChatPrompt);
            var deployment = GetDeployment(username, externalDeploymentKey);
            var apiKey = _orgService.GetExternalApiKeys(username, externalOrgKey, ExternalApiKeys.OpenAI);

            if (apiKey == null || apiKey == "")
            {
                throw new Exception("No OpenAI API key was found in the system. Please provide an API key to use this feature.");
            }

            var schema = _moduleSchemaService.GetProperties(deployment, modelName);
            string schemaJson;
            schemaJson = JsonSerializer.Serialize(schema);

            var moduleDetail = _moduleService.GetModule(username, externalDeploymentKey, modelName);

            ChatClient client = new(model: _aiModelName, apiKey);

            List<ChatMessage> messages = [
                new SystemChatMessage(_systemPrompt),
                new SystemChatMessage(string.Format(_generalChatPrompt, modelName, schemaJson, moduleDetail.TargetRuntime, moduleDetail.ModuleType, moduleDetail.Status)),
                new UserChatMessage(prompt.Prompt)
            ];

            ChatCompletionOptions options = new()
            {
                ResponseFormat = ChatResponseFormat.CreateJsonSchemaFormat(
                    jsonSchemaFormatName: "AiChatResponse",
                    jsonSchema: BinaryData.FromBytes("""
                    {
                        "type": "object",
                        "properties": {
                            "refused": {
                                "type": "boolean"
                            },
                            "refusedReason": {
                                "type": "string"
                            },
                            "canCreateQuery": {
                                "type": "boolean"
                            },
                            "suggestedQueryTitle": {
                                "type": "string"
                            },
                            "canCreateChart": {
                                "type": "boolean"
                            },
                            "suggestedChartTitle": {
                                "type": "string"
                            }
                        },
                        "required": ["refused", "refusedReason", "canCreateQuery", "suggestedQueryTitle", "canCreateChart", "suggestedChartTitle"],
                        "additionalProperties": false
                    }
                    """u8.ToArray()),
                    jsonSchemaIsStrict: true)
            };

            ChatCompletion response = client.CompleteChat(messages, options);

            if (response?.Content?[0]?.Text == null)
            {
                throw new Exception("The AI chat client did not return a response");
            }

            var aiResponse = JsonSerializer.Deserialize<AiChatResponse>(response.Content[0].Text);

            return aiResponse;
        }

        /// <summary>
        /// Generate an AI chat response to create a query based on a prompt provided by the user. The response will contain 
        /// a query argument that will be a json string query that can be passed in to the queries browser to create a new query. If the 
        /// prompt is refused by the system, then a refused response with the reason will be provided
        /// </summary>
        /// <param name="username">the username of the query creator</param>
        /// <param name="externalDeploymentKey">the external key of the deployment where queries are being created</param>
        /// <param name="externalOrgKey">the external key of the organization</param>
        /// <param name="modelName">the name of the model</param>
        /// <param name="prompt">the user prompt</param>
        /// <exception cref="Exception">throws an excepetion if an Open AI API Key is not available,
        /// the AI client did not generate a response, or any other LLM error</exception>
        AiQueryGenerationResponse IAiAssistantService.GenerateQuery(string username, ExternalDeploymentKey externalDeploymentKey, ExternalOrganizationKey externalOrgKey,
            string modelName, AiPrompt prompt)
        {
            EnsurePromptsLoaded(_queryPrompt);
            var deployment = GetDeployment(username, externalDeploymentKey);
            var apiKey = _orgService.GetExternalApiKeys(username, externalOrgKey, ExternalApiKeys.OpenAI);

            if (apiKey == null || apiKey == "")
            {
                throw new Exception("No OpenAI API key was found in the system. Please provide an API key to use this feature.");
            }

            var schema = _moduleSchemaService.GetProperties(deployment, modelName);
            string schemaString = JsonSerializer.Serialize(schema);
            string propertyNamesArray = JsonSerializer.Serialize(schema.Keys);

            ChatClient client = new(model: _aiModelName, apiKey);

            List<ChatMessage> messages = [
                new SystemChatMessage(_systemPrompt),
                new SystemChatMessage(string.Format(_queryPrompt, modelName, schemaString)),
                new UserChatMessage(prompt.Prompt)
            ];

            ChatCompletionOptions options = new()
            {
                ResponseFormat = ChatResponseFormat.CreateJsonSchemaFormat(
                    jsonSchemaFormatName: "AiQueryGenerationResponse",
                    jsonSchema: BinaryData.FromString($$"""
                    {
                        "type": "object",
                        "properties": {
                            "refused": {
                                "type": "boolean"
                            },
                            "refusedReason": {
                                "type": "string"
                            },
                            "query": {
                                "type": ["object", "null"],
                                "properties": {
                                    "RowLimit": {
                                        "type": "number",
                                        "minimum": 1,
                                        "maximum": 1000
                                    },
                                    "PropertyNames": {
                                        "type": "array",
                                        "items": {
                                            "type": "string",
                                            "enum": {{propertyNamesArray}}
                                        }
                                    },
                                    "QueryName": {
                                        "type": "string"
                                    },
                                    "ResultsType": {
                                        "type": "string",
                                        "enum": ["table", "map"]
                                    },
                                    "Continuous": {
                                        "type": "boolean"
                                    },
                                    "IconShape": {
                                        "type": "string",
                                        "enum": ["square", "circle", "triangle", "diamond", ""]
                                    },
                                    "IconColor": {
                                        "type": "string",
                                        "enum": ["#e11d48", "#c026d3", "#7c3aed", "#2563eb", "#06b6d4", "#10b981", "#84cc16", ""]
                                    },
                                    "Where": {
                                        "type": "array",
                                        "items": {
                                            "type": "object",
                                            "properties": {
                                                "BooleanOperator": {
                                                    "type": "string",
                                                    "enum": ["None", "And", "Or"]
                                                },
                                                "Clause": {
                                                    "type": "array",
                                                    "items": {  
                                                        "type": "object",
                                                        "properties": {
                                                            "BooleanOperator": {
                                                                "type": "string",
                                                                "enum": ["None", "And", "Or"]
                                                            },
                                                            "Property": {
                                                                "type": "string",
                                                                "enum": {{propertyNamesArray}}
                                                            },
                                                            "ComparisonOperator": {
                                                                "type": "string",
                                                                "enum": [">", ">=", "=", "<", "<=", "!=", "<>"]
                                                            },
                                                            "Value": {
                                                                "type": "string"
                                                            }
                                                        },
                                                        "additionalProperties": false,
                                                        "required": ["BooleanOperator", "Property", "ComparisonOperator", "Value"]
                                                    }
                                                }
                                            },
                                            "additionalProperties": false,
                                            "required": ["BooleanOperator", "Clause"]
                                        }
                                    }
                                },
                                "additionalProperties": false,
                                "required": ["RowLimit", "PropertyNames", "QueryName", "ResultsType", "Continuous", "IconShape", "IconColor", "Where"]
                            }
                        },
                        "required": ["refused", "refusedReason", "query"],
                        "additionalProperties": false
                    }
                    """),
                    jsonSchemaIsStrict: true)
            };

            ChatCompletion response = client.CompleteChat(messages, options);

            if (response?.Content?[0]?.Text == null)
            {
                throw new Exception("The AI chat client did not return a response");
            }

            var responseJsonNode = JsonNode.Parse(response.Content[0].Text);

            // Need to overwrite the ModelName after the fact since it is not included in the JSON schema which complies with OpenAI standards
            if (responseJsonNode["query"] != null)
            {
                responseJsonNode["query"]["ModelName"] = modelName;
                responseJsonNode["query"]["AIGenerated"] = true;

                JsonArray whereArray = responseJsonNode["query"]["Where"].AsArray();

                for (int i = 0; i < whereArray.Count(); i++)
                {
                    JsonNode whereItem = whereArray[i];

                    if (i == 0)
                    {
                        whereItem["BooleanOperator"] = 1; // Overwrite the value directly
                    }
                    else
                    {
                        if (Enum.TryParse<WhereOperator>(whereItem["BooleanOperator"].ToString(), out WhereOperator queryCommand))
                        {
                            int queryCommandValue = (int)queryCommand; // Cast the enum to int
                            whereItem["BooleanOperator"] = queryCommandValue;
                        }
                    }

                    JsonArray clauseArray = whereItem["Clause"].AsArray();

                    // Iterate through the "Clause" array items
                    for (int j = 0; j < clauseArray.Count(); j++)
                    {
                        // Get the "Clause" item
                        JsonNode clauseItem = clauseArray[j];
                            if (j == 0)
                            {
                                clauseItem["BooleanOperator"] = 1; // Overwrite the value directly
                            }
                            else
                            {
                                if (Enum.TryParse<WhereOperator>(clauseItem["BooleanOperator"].ToString(), out WhereOperator booleanCommand))
                                {
                                    int booleanCommandValue = (int)booleanCommand; // Cast the enum to int
                                    clauseItem["BooleanOperator"] = booleanCommandValue;
                                }
                            }

                    }
                }
            }

            var aiResponse = JsonSerializer.Deserialize<AiQueryGenerationResponse>(responseJsonNode);


            return aiResponse;
        }

        /// <summary>
        /// Returns an AI chat response to create a chart based on a prompt provided by the user. The response will contain 
        /// a chart argument that represents a chart that can be passed in to the widget browser to create a new chart. If the 
        /// prompt is refused by the system, then a refused response with the reason will be provided
        /// </summary>
        /// <param name="username">the username of the caller</param>
        /// <param name="externalDeploymentKey">the external key of the deployment</param>
        /// <param name="externalOrgKey">the external key of the organization</param>
        /// <param name="modelName">the name of the model</param>
        /// <param name="prompt">the user prompt</param>
        /// <exception cref="Exception">throws an excepetion if an Open AI API Key is not available,
        /// the AI client did not generate a response, or any other LLM error</exception>
        AiChartGenerationResponse IAiAssistantService.GenerateChart(string username, ExternalDeploymentKey externalDeploymentKey, ExternalOrganizationKey externalOrgKey,
            string modelName, AiPrompt prompt)
        {
            EnsurePromptsLoaded(_chartPrompt);
            var deployment = GetDeployment(username, externalDeploymentKey);
            var apiKey = _orgService.GetExternalApiKeys(username, externalOrgKey, ExternalApiKeys.OpenAI);

            if (apiKey == null || apiKey == "")
            {
                throw new Exception("No OpenAI API key was found in the system. Please provide an API key to use this feature.");
            }

            var schema = _moduleSchemaService.GetProperties(deployment, modelName);
            string schemaString = JsonSerializer.Serialize(schema);
            string propertyNamesArray = JsonSerializer.Serialize(schema.Keys);
            
            ChatClient client = new(model: _aiModelName, apiKey);

            List<ChatMessage> messages = [
                new SystemChatMessage(_systemPrompt),
                new SystemChatMessage(string.Format(_chartPrompt, modelName, schemaString)),
                new UserChatMessage(prompt.Prompt)
            ];

            ChatCompletionOptions options = new()
            {
                ResponseFormat = ChatResponseFormat.CreateJsonSchemaFormat(
                    jsonSchemaFormatName: "AiChartGenerationResponse",
                    jsonSchema: BinaryData.FromString($$"""
                    {
                        "type": "object",
                        "properties": {
                            "refused": {
                                "type": "boolean"
                            },
                            "refusedReason": {
                                "type": "string"
                            },
                            "chart": {
                                "type": ["object", "null"],
                                "properties": {
                                    "WidgetName": {
                                        "type": "string"
                                    },
                                    "ChartType": {
                                        "type": "string",
                                        "enum": ["bar", "column", "pie", "line", "area"]
                                    },
                                    "StateField": {
                                        "type": "string",
                                        "enum": {{propertyNamesArray}}
                                    },
                                    "AggregateFunctionType": {
                                        "type": "string",
                                        "enum": ["Min", "Max", "Average", "Count", "Sum"]
                                    },
                                    "GroupByField": {
                                        "type": "string",
                                        "enum": {{propertyNamesArray}}
                                    },
                                    "Where": {
                                        "type": "array",
                                        "items": {
                                            "type": "object",
                                            "properties": {
                                                "BooleanOperator": {
                                                    "type": "string",
                                                    "enum": ["None", "And", "Or"]
                                                },
                                                "Clause": {
                                                    "type": "array",
                                                    "items": {  
                                                        "type": "object",
                                                        "properties": {
                                                            "BooleanOperator": {
                                                                "type": "string",
                                                                "enum": ["None", "And", "Or"]
                                                            },
                                                            "Property": {
                                                                "type": "string",
                                                                "enum": {{propertyNamesArray}}
                                                            },
                                                            "ComparisonOperator": {
                                                                "type": "string",
                                                                "enum": [">", ">=", "=", "<", "<=", "!=", "<>"]
                                                            },
                                                            "Value": {
                                                                "type": "string"
                                                            }
                                                        },
                                                        "additionalProperties": false,
                                                        "required": ["BooleanOperator", "Property", "ComparisonOperator", "Value"]
                                                    }
                                                }
                                            },
                                            "additionalProperties": false,
                                            "required": ["BooleanOperator", "Clause"]
                                        }
                                    }
                                },
                                "additionalProperties": false,
                                "required": ["WidgetName", "ChartType", "StateField", "AggregateFunctionType", "GroupByField", "Where"]
                            }
                        },
                        "required": ["refused", "refusedReason", "chart"],
                        "additionalProperties": false
                    }
                    """),
                    jsonSchemaIsStrict: true)
            };

            ChatCompletion response = client.CompleteChat(messages, options);

            if (response?.Content?[0]?.Text == null)
            {
                throw new Exception("The AI chat client did not return a response");
            }

            var responseJsonNode = JsonNode.Parse(response.Content[0].Text);

            if (responseJsonNode["chart"] != null)
            {
                responseJsonNode["chart"]["ModelName"] = modelName;
                responseJsonNode["chart"]["AIGenerated"] = true;

                JsonArray whereArray = responseJsonNode["chart"]["Where"].AsArray();

                for (int i = 0; i < whereArray.Count(); i++)
                {
                    JsonNode whereItem = whereArray[i];

                    if (i == 0)
                    {
                        whereItem["BooleanOperator"] = 1; // Overwrite the value directly
                    }
                    else
                    {
                        if (Enum.TryParse<WhereOperator>(whereItem["BooleanOperator"].ToString(), out WhereOperator queryCommand))
                        {
                            int queryCommandValue = (int)queryCommand; // Cast the enum to int
                            whereItem["BooleanOperator"] = queryCommandValue;
                        }
                    }

                    JsonArray clauseArray = whereItem["Clause"].AsArray();

                    // Iterate through the "Clause" array items
                    for (int j = 0; j < clauseArray.Count(); j++)
                    {
                        // Get the "Clause" item
                        JsonNode clauseItem = clauseArray[j];
                        if (j == 0)
                        {
                            clauseItem["BooleanOperator"] = 1; // Overwrite the value directly
                        }
                        else
                        {
                            if (Enum.TryParse<WhereOperator>(clauseItem["BooleanOperator"].ToString(), out WhereOperator booleanCommand))
                            {
                                int booleanCommandValue = (int)booleanCommand; // Cast the enum to int
                                clauseItem["BooleanOperator"] = booleanCommandValue;
                            }
                        }
                    }
                }

                // Need to cast the aggregate command
                if (Enum.TryParse<Aldator.Modules.WebService.DataLayer.EfClasses.AggregateFunctionType>
                    (responseJsonNode["chart"]["AggregateFunctionType"].ToString(), out Aldator.Modules.WebService.DataLayer.EfClasses.AggregateFunctionType aggregateCommand))
                {
                    int aggregateFunctionValue = (int)aggregateCommand; // Cast the enum to int
                    responseJsonNode["chart"]["AggregateFunctionType"] = aggregateFunctionValue;
                }
            }

            var aiResponse = JsonSerializer.Deserialize<AiChartGenerationResponse>(responseJsonNode);

            return aiResponse;
        }
    }
}
