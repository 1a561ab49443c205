/*
 * What the signing page shows: the filter and its status options, one page of files to sign, the
 * token's slots or the message that explains why there are none, the signer once logged in, and
 * the outcome of the last action.
 */
using Application.Common.Contracts;
using Application.Services;
using Core.Models;

namespace ALVOVIA.ViewModels;

public class HomeViewModel
{
    public GetFilesToSignRequest Filter { get; set; } = new();
    public List<SystemKey> Statuses { get; set; } = new();
    public FilesToSign Files { get; set; } = new();
    public List<SlotsInfo> Slots { get; set; } = new();
    public string? SlotMessage { get; set; }
    public string? SignerName { get; set; }
    public string? Message { get; set; }
    public string? UserName { get; set; }
}
