/*
 * Pairs a product name with installed and pending manifests, either possibly null.
 */
namespace Ixlador.Launcher.Services;
sealed record Receipt(string Product,Manifest? Installed,Manifest? Pending);
