namespace Aldator.Modules.WebService.ServiceLayer.AiAssistant;

public class AiAssistantSettings
{
    public AiAssistantSettings()
    {
        this.AiEnabled = default;
        this.ConsentGiven = default;
        this.DetectionRefreshInterval = 300; // Default is 5 minutes;
        this.SaveAnomalyDataIntervalSec = 60; //Default value 60 seconds is the time when saved states are saved along with threshold values.
    }

    public bool ConsentGiven { get; set; } // User can give the consent.
    public bool AiEnabled { get; set; } // True, if the ai enabled system settings is enabled.
    //It can be set by the admin using ai assistant setting page.
    public int DetectionRefreshInterval { get; set; } // Interval for the anomaly detection and forecasting services.
    public int SaveAnomalyDataIntervalSec { get; set; } // Interval for saving anomaly  in database.
}
