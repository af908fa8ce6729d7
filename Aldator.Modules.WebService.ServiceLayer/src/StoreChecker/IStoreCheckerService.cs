/*
 * Reports a store's readiness as Ready, NotReady or Unknown, or as an MVC action result.
 */
using Microsoft.AspNetCore.Mvc;

namespace Aldator.Modules.WebService.ServiceLayer.StoreChecker;

public interface IStoreCheckerService
{
    StoreStatusResult GetStoreStatus();
    IActionResult GetActionResultFromStoreConnection();

}

public enum StoreStatusResult
{
    Ready,
    NotReady,
    Unknown
}
