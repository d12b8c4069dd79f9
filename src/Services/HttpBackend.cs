/*
 * Talks to one HTTPS backend over JSON for status, game and launcher manifests, the profile,
 * license redemption, sign-out and file downloads. Every URL passes through Resolve, which pins
 * requests to the configured scheme, host and port. A token set through SetDownloadToken goes with
 * game-manifest reads and file downloads. With no endpoint, reads return null and other calls
 * throw.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
namespace Ixlador.Launcher.Services;
sealed record Artifact(string Path,long Size,string Sha256,string Url);
sealed record Manifest(string Version,string Executable,List<Artifact> Files);
sealed record LauncherRelease(string Version,string Url,string Sha256,string Signature);
/// <summary>
/// RequiresLicense reflects only the latest game-manifest response.
/// </summary>
sealed class HttpBackend:ILauncherBackend,IDisposable{readonly Uri? root;readonly HttpClient http;string? downloadToken;internal bool RequiresLicense{get;private set;}
internal HttpBackend(string endpoint,HttpMessageHandler? testHandler=null){if(!string.IsNullOrWhiteSpace(endpoint)){if(!Uri.TryCreate(endpoint,UriKind.Absolute,out var uri)||uri.Scheme!="https"||!string.IsNullOrEmpty(uri.UserInfo)||!string.IsNullOrEmpty(uri.Query)||!string.IsNullOrEmpty(uri.Fragment))throw new InvalidDataException("Die Backend-Adresse muss eine HTTPS-URL sein.");root=new Uri(uri.AbsoluteUri.TrimEnd('/')+"/");}var handler=testHandler??new HttpClientHandler{AllowAutoRedirect=false};http=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(15)};}
internal void SetDownloadToken(string? value)=>downloadToken=value;
/// <summary>
/// Returns the raw status code without throwing, leaving its meaning to the caller.
/// </summary>
internal async Task<System.Net.HttpStatusCode> Redeem(string key,string token,CancellationToken ct){using var request=new HttpRequestMessage(HttpMethod.Post,Resolve("license/redeem")){Content=JsonContent.Create(new{key,token})};using var response=await http.SendAsync(request,ct);return response.StatusCode;}
/// <summary>
/// Resolve also takes absolute artifact URLs, rejecting any with user info or another scheme, host
/// or port. In Read, an explicit token replaces the download token; a 401 on the game manifest sets
/// RequiresLicense and yields null, 204 and 404 yield null, other failures throw, and a declared
/// body over 4 MiB is rejected.
/// </summary>
Uri Resolve(string path){if(root==null)throw new InvalidOperationException("Kein Download-Server konfiguriert.");var uri=new Uri(root,path);if(uri.Scheme!=root.Scheme||!uri.IdnHost.Equals(root.IdnHost,StringComparison.OrdinalIgnoreCase)||uri.Port!=root.Port||uri.UserInfo.Length>0)throw new InvalidDataException("Datei-URL liegt außerhalb des eingestellten Servers.");return uri;}async Task<T?> Read<T>(string path,CancellationToken ct,string? token=null){if(root==null)return default;using var request=new HttpRequestMessage(HttpMethod.Get,Resolve(path));var manifest=path=="game/windows/manifest";if(manifest&&downloadToken!=null)request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",downloadToken);if(token!=null)request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);using var response=await http.SendAsync(request,ct);if(manifest){RequiresLicense=response.StatusCode==System.Net.HttpStatusCode.Unauthorized;if(RequiresLicense)return default;}if(response.StatusCode is System.Net.HttpStatusCode.NoContent or System.Net.HttpStatusCode.NotFound)return default;response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength is > 4194304)throw new InvalidDataException("Backend-Antwort zu groß.");return await response.Content.ReadFromJsonAsync<T>(JsonState.Options,ct);}
/// <summary>
/// Profile is cleared, a player count outside 0 to 120, such as 150, becomes null, and missing
/// lists and status get defaults.
/// </summary>
public async Task<LauncherSnapshot?> GetSnapshot(CancellationToken ct){var snapshot=await Read<LauncherSnapshot>("status",ct);return snapshot==null?null:snapshot with{Profile=null,Players=snapshot.Players is >=0 and <=120?snapshot.Players:null,News=snapshot.News??new(),Updates=snapshot.Updates??new(),ServerStatus=snapshot.ServerStatus??"unknown"};}
public Task<Manifest?> GetGameManifest(CancellationToken ct)=>Read<Manifest>("game/windows/manifest",ct);
public Task<LauncherRelease?> GetLauncherRelease(CancellationToken ct)=>Read<LauncherRelease>("launcher/windows/manifest",ct);
public Task<ProfileData?> GetProfile(string accessToken,CancellationToken ct)=>Read<ProfileData>("account/me",ct,token:accessToken);
/// <summary>
/// Throws on any non-success status, unlike Redeem.
/// </summary>
public async Task SignOut(string accessToken,CancellationToken ct){using var request=new HttpRequestMessage(HttpMethod.Post,Resolve("account/logout"));request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",accessToken);using var response=await http.SendAsync(request,ct);response.EnsureSuccessStatusCode();}
/// <summary>
/// A positive offset requests bytes from offset to the end so a download can resume. Only headers
/// are awaited, and the caller owns the returned response; failed ones are disposed before
/// throwing.
/// </summary>
public async Task<HttpResponseMessage> Open(Artifact file,long offset,CancellationToken ct){using var request=new HttpRequestMessage(HttpMethod.Get,Resolve(file.Url));if(downloadToken!=null)request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",downloadToken);if(offset>0)request.Headers.Range=new RangeHeaderValue(offset,null);var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);if(!response.IsSuccessStatusCode){var code=response.StatusCode;response.Dispose();throw new HttpRequestException($"Dateiabruf fehlgeschlagen: HTTP {(int)code}.");}return response;}public void Dispose()=>http.Dispose();}
