/*
 * Copies each trained algorithm zip and its current retraining settings from the deployment's
 * store into the matching resource file rows in the database. It loads the deployment's modules,
 * then each module's resource files, and keeps only those of type TrainedMLAlgorithmZip. The
 * stored Parameters JSON supplies the model and algorithm names, which are used to fetch the
 * latest settings and algorithm file. Failures are logged per file and that file is skipped, and
 * changes are saved once per module.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Aldator.Modules.Common;
using Aldator.Modules.MachineLearning;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.WebService.ServiceLayer.Deployment;

namespace Aldator.Modules.WebService.ServiceLayer.ContinuousMachineLearning;

public class DbSynchronizationManager
{
    private IContinuousMachineLearningSettingsService _settingsService;
    private DataContext _context;
    private ILogger _logger;

    public DbSynchronizationManager(DataContext context,IContinuousMachineLearningSettingsService settingsService, ILogger logger)
    {
        _settingsService = settingsService;
        _context = context;
        _logger = logger;
    }
    public async Task SyncMlAlgorithmEntriesFromStoreToDb(string userId, ExternalDeploymentKey deploymentKey)
    {
        var deploymentService = new DeploymentService(_context);
        var deployment = deploymentService.GetDeploymentEntity(userId, deploymentKey);
        
        // Explicitly loads the Modules collection so it is populated before the emptiness check
        // below.
        await _context.Entry(deployment)
            .Collection(d => d.Modules)
            .LoadAsync();
        
        var modules = deployment.Modules;
        
        // A deployment without modules has nothing to synchronize.
        if (modules is null || !modules.Any())
            return;

        foreach (var model in modules)
        {
            await _context.Entry(model)
                .Collection(m => m.ResourceFiles!)
                .LoadAsync();

            var algorithmFiles = model.ResourceFiles!.Where(f => f.ResourceFileType == ResourceFileType.TrainedMLAlgorithmZip);
            if (algorithmFiles is null || !algorithmFiles.Any())
                continue;

            foreach (var resourceFile in algorithmFiles)
            {
                try
                {
                    // The old settings are read only for their two names; the settings fetched
                    // from the store replace them below. Null or invalid JSON throws and is
                    // handled by the catch.
                    var oldSettings = JsonSerializer.Deserialize<MachineLearningAlgorithmRetrainingSettings>(resourceFile.Parameters);
                    var modelName = oldSettings!.DigitalTwinModelName;
                    var algoReferenceName = oldSettings.AlgorithmReferenceName; 
                    var newSettings = await _settingsService.GetAsync(deployment,MachineLearningTrainedAlgorithmInfo.GetStoreKey(modelName, algoReferenceName));
                    
                    // The stream is disposed at the end of each file's iteration.
                    using var filestream = await(new AnomalyDetectionManager(modelName, algoReferenceName, deployment.AldatorConnectionString, _logger)
                        .GetAlgorithmFromStoreAsync());

                    using (var memoryStream = new MemoryStream())
                    {
                        // Reads the whole algorithm zip into memory, and the resulting byte array
                        // becomes the row's file contents.
                        filestream.CopyTo(memoryStream);
                        resourceFile.FileContents = memoryStream.ToArray();
                    }

                    resourceFile.Parameters = JsonSerializer.Serialize(newSettings);
                    // The filename has the form "{model}-{algorithm}-{time}.zip", with the time
                    // formatted as yyyy-MM-dd.THH.mm.ss from the new settings' last update.
                    resourceFile.Filename = $"{modelName}-{algoReferenceName}-{newSettings.TimeOfLastUpdate.ToString("yyyy-MM-dd.THH.mm.ss")}.zip";
                }
                catch (Exception e)
                {
                    // Logs the error and continues with the next file, so one bad file does not
                    // stop the others.
                    _logger.LogError("Could not sync settings from store to database: " + e.Message);
                }
            }

            // Saving per module means modules already processed keep their changes even if a later
            // module fails while loading its files.
            _context.SaveChanges();
        }
    }
}
