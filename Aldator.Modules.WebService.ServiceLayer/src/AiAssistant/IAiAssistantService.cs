/*
 * Declares the AI assistant operations for a deployment: per-user settings, a message history that
 * can be logged, listed, filtered and cleared, and three generators that turn an AiPrompt into a
 * chat reply, a LiveViews query or a chart. Most operations come in pairs, one naming the
 * organization and deployment as strings and one taking an ExternalDeploymentKey. The generators
 * also take an ExternalOrganizationKey and a model name. History writes and deletions return a
 * Task, while reads return an IEnumerable directly.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Aldator.Modules.WebService.ServiceLayer.AiAssistant
{
    /// <summary>
    /// Every member takes the requesting user's name as its first argument, alongside either
    /// organization and deployment names or an ExternalDeploymentKey.
    /// </summary>
    public interface IAiAssistantService
    {
        /// <summary>
        /// Takes the organization and deployment by name instead of by ExternalDeploymentKey; the
        /// user and settings arguments match the overload below.
        /// </summary>
        void AddOrUpdateSettings(string userName, string orgName, string deploymentName, AiAssistantSettings settings);
        /// <summary>
        /// Adds or updates the AI Assistant settings for a user.
        /// </summary>
        /// <param name="userName">The user name of the account.</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment for which to add or update the settings.</param>
        /// <param name="settings">The settings to add or update.</param>
        void AddOrUpdateSettings(string userName, ExternalDeploymentKey externalDeploymentKey, AiAssistantSettings settings);

        /// <summary>
        /// Same user argument and AiAssistantSettings result as the key form below, with the
        /// organization and deployment identified by name.
        /// </summary>
        AiAssistantSettings GetSettings(string userName, string orgName, string deploymentName);
        /// <summary>
        /// Gets the AI Assistant settings for a user.
        /// </summary>
        /// <param name="userName">The user name of the account.</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of organization and deployment for which to get the settings.</param>
        /// <returns>The settings for a user.</returns>
        AiAssistantSettings GetSettings(string userName, ExternalDeploymentKey externalDeploymentKey);

        /// <summary>
        /// Name-based logging overload; it returns a Task, so callers must await it to see
        /// completion or any failure.
        /// </summary>
        Task LogAsync(string userName, string orgName, string deploymentName, AiMessageDetails aiMessageDetails);
        /// <summary>
        /// Adds an AI message to the history
        /// </summary>
        /// <param name="userName">The user who sent the request.</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment to which the message belongs.</param>
        /// <param name="aiMessageDetails">The message.</param>
        Task LogAsync(string userName, ExternalDeploymentKey externalDeploymentKey, AiMessageDetails aiMessageDetails);


        /// <summary>
        /// Both filters default to null, so a call with only the names applies neither; the key
        /// form below documents a null modelName as meaning messages of every model.
        /// </summary>
        IEnumerable<AiMessageDetails> GetAiMessageHistory(string userName, string orgName, string deploymentName, DateTimeOffset? timestamp = null, string modelName = null);
        /// <summary>
        /// Gets all AI messages after a given timestamp
        /// </summary>
        /// <param name="userName">The user requesting the history.</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment to which the message belong.</param>
        /// <param name="timestamp">The timestamp of the earliest message to retrieve.</param>
        /// <param name="modelName">The AI Model for which to get the messages. If null, gets all messages.</param>
        IEnumerable<AiMessageDetails> GetAiMessageHistory(string userName, ExternalDeploymentKey externalDeploymentKey, DateTimeOffset? timestamp = null, string modelName = null);

        /// <summary>
        /// Gets all AI messages after a given timestamp that match the given parameters. Null parameters are excluded from the search.
        /// </summary>
        /// <param name="userName">The user requesting the messages.</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment to which the message belongs.</param>
        /// <param name="modelName">The Azure Ai model that handled the message.</param>
        /// <param name="queryName">The Aldator query to which the messages correspond.</param>
        /// <param name="widgetName">The Aldator widget to which the messages correspond.</param>
        /// <param name="instanceId">The instance id to which the messages correspond.</param>
        /// <param name="property">The property to which the messages correspond.</param>
        /// <param name="groupName">The data group to which the messages correspond.</param>
        /// <param name="anomalyStartTime">The time at which an anomaly was first detected to which the messages correspond.</param>
        /// <param name="messageType">The message type of the messages.</param>
        IEnumerable<AiMessageDetails> QueryAiMessageHistory(
            string userName,
            ExternalDeploymentKey externalDeploymentKey,
            string modelName,
            string queryName,
            string widgetName,
            string instanceId,
            string property,
            string groupName,
            long? anomalyStartTime,
            DataLayer.EfClasses.AiMessageType? messageType);

        /// <summary>
        /// Name-based clear; modelName defaults to null, which the key form documents as deleting
        /// messages of every model, so leaving it out widens the deletion.
        /// </summary>
        Task ClearAiMessageHistoryAsync(string userName, string orgName, string deploymentName, string modelName = null);
        /// <summary>
        /// Deletes all AI messages
        /// </summary>
        /// <param name="userName">User requesting the deletion.</param>
        /// <param name="externalDeploymentKey">The Aldator internal IDs of the organization and deployment to which the message belongs.</param>
        /// <param name="modelName">The AI Model for which to delete all messages. If null, deletes all messages.</param>
        Task ClearAiMessageHistoryAsync(string userName, ExternalDeploymentKey externalDeploymentKey, string modelName = null);

        /// <summary>
        /// Offered only with an ExternalDeploymentKey, with no name-based form, and returns the
        /// DetectionEnabledQueries for the deployment that key identifies.
        /// </summary>
        DetectionEnabledQueries GetDetectionEnabledQueries(string username, ExternalDeploymentKey externalDeploymentKey);

        /// <summary>
        /// Generates an AI Response to a user's prompt.
        /// </summary>
        /// <param name="username">The user making the request</param>
        /// <param name="externalDeploymentKey">The external deployment and client IDs of the deployment for which to create the query</param>
        /// <param name="externalOrgKey">The external organization and client IDs for the organization for which to create the query</param>
        /// <param name="modelName">The name of the AI Model to query</param>
        /// <param name="prompt">The prompt for the AI model to follow</param>
        /// <returns>A <see cref="AiChatResponse"/> object containing AI's response to the prompt.</returns>
        AiChatResponse GenerateAiChatResponse(string username, ExternalDeploymentKey externalDeploymentKey, ExternalOrganizationKey externalOrgKey, string modelName, AiPrompt prompt);

        /// <summary>
        /// Generates a Aldator LiveViews query based on a user's prompt.
        /// </summary>
        /// <param name="username">The user making the request</param>
        /// <param name="externalDeploymentKey">The external deployment and client IDs of the deployment for which to create the query</param>
        /// <param name="externalOrgKey">The external organization and client IDs for the organization for which to create the query</param>
        /// <param name="modelName">The name of the AI Model to query</param>
        /// <param name="prompt">The prompt for the AI model to follow</param>
        /// <returns>A <see cref="AiQueryGenerationResponse"/> object containing AI's response to the prompt.</returns>
        AiQueryGenerationResponse GenerateQuery(string username, ExternalDeploymentKey externalDeploymentKey, ExternalOrganizationKey externalOrgKey, string modelName, AiPrompt prompt);

        /// <summary>
        /// Generates a Aldator LiveViews chart based on a user's prompt.
        /// </summary>
        /// <param name="username">The user making the request</param>
        /// <param name="externalDeploymentKey">The external deployment and client IDs of the deployment for which to create the query</param>
        /// <param name="externalOrgKey">The external organization and client IDs for the organization for which to create the query</param>
        /// <param name="modelName">The name of the AI Model to query</param>
        /// <param name="prompt">The prompt for the AI model to follow</param>
        /// <returns>A <see cref="AiChartGenerationResponse"/> object containing AI's response to the prompt.</returns>
        AiChartGenerationResponse GenerateChart(string username, ExternalDeploymentKey externalDeploymentKey, ExternalOrganizationKey externalOrgKey, string modelName, AiPrompt prompt);
    }
}
