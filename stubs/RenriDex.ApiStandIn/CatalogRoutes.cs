// Stand-in for the product's API server: the store, library, product data, notifications, guides, slides,
// club, claim, checkout and uninstall routes. Every route needs the bearer token; what a user owns is decided here.
// Billing never completes: a checkout stays unpaid unless a test marks it paid through MarkCheckoutPaid.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;

namespace RenriDex.ApiStandIn;

public sealed partial class StandInServer
{
    private readonly Dictionary<string, Checkout> _checkouts = [];

    /// <summary>Where the package files of the manifests, updates and mods are built at start.</summary>
    public string PackageFolder { get; } = Path.Combine(Path.GetTempPath(), "renridex-standin-" + Guid.NewGuid().ToString("N"), "packages");

    /// <summary>The state of the last checkout begun, which the payment site would hand back in renridex://checkout?token=.</summary>
    public string? LastCheckoutState { get; private set; }

    /// <summary>The installations the launcher reported removed: user, product and the session's device.</summary>
    public List<(long UserId, long ProductId, string DeviceId)> ReleasedInstallations { get; } = [];

    /// <summary>Test hook: the payment of this checkout went through.</summary>
    public void MarkCheckoutPaid(string state)
    {
        lock (_gate)
        {
            _checkouts[state] = _checkouts[state] with { Paid = true };
        }
    }

    /// <summary>Test hook: every session's token has expired.</summary>
    public void ExpireSessions()
    {
        lock (_gate)
        {
            foreach (var session in _sessions.Values.ToList())
            {
                _sessions[session.Token] = session with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1) };
            }
        }
    }

    private void MapCatalogRoutes(WebApplication app, string contentRoot)
    {
        Data.BuildPackages(contentRoot, PackageFolder);
        app.Lifetime.ApplicationStopped.Register(() => Directory.Delete(Path.GetDirectoryName(PackageFolder)!, recursive: true));

        app.MapGet("api/launcher/catalog/items", (HttpRequest http, int? page, [FromQuery(Name = "per_page")] int? perPage) =>
            Signed(http, userId => Paged(Data.Products.Select(product => CatalogItem(product, userId)).ToList(), page, perPage)));
        app.MapGet("api/launcher/library", (HttpRequest http, int? page, [FromQuery(Name = "per_page")] int? perPage) => Signed(http, userId => Paged(
            Data.Products.Select(product => (product, access: AccessOf(userId, product))).Where(owned => owned.access is not null)
                .Select(owned => LibraryItem(owned.product, owned.access!)).ToList(), page, perPage)));
        app.MapGet("api/launcher/products/{id:long}", (HttpRequest http, long id) => Signed(http, userId =>
            Data.Products.FirstOrDefault(product => product.Id == id) is { } product
                ? Results.Json(new { Data = CatalogItem(product, userId) })
                : Error(404, "not_found", "این محصول در فروشگاه نیست.")));
        app.MapPost("api/launcher/products/{id:long}/installation/deactivate", (HttpRequest http, long id) => Signed(http, userId =>
        {
            if (Data.Products.FirstOrDefault(product => product.Id == id) is not { } product || AccessOf(userId, product) is null)
            {
                return Error(403, "forbidden", "این محصول در حساب شما نیست.");
            }

            ReleasedInstallations.Add((userId, id, Authenticate(http)!.DeviceId));
            return Results.Json(new { Data = new { Released = true } });
        }));
        app.MapGet("api/client/v1/catalog/products/{accessId:long}/manifest", (HttpRequest http, long accessId) =>
            Owned(http, accessId, (product, _) => Results.Json(new { Data = product.Manifest })));
        app.MapPost("launcher/catalog/access/{accessId:long}/updates", (HttpRequest http, long accessId) =>
            Owned(http, accessId, (product, _) => Results.Json(new { Data = product.Updates })));
        app.MapGet("api/v1/product-access/{accessId:long}/catalog-mods", (HttpRequest http, long accessId) =>
            Owned(http, accessId, (product, userId) => Results.Json(new { Data = product.Mods.Select(mod => ModFor(mod, userId)).ToList() })));

        app.MapGet("api/launcher/slides", (HttpRequest http) => Signed(http, _ => Results.Json(new { Data = Data.Slides })));
        app.MapGet("api/launcher/guides", (HttpRequest http) => Signed(http, _ => Results.Json(new { Data = Data.Guides })));
        app.MapGet("api/launcher/notifications", (HttpRequest http) => Signed(http, userId => Results.Json(new
        {
            Data = Data.Notifications.Select(notification =>
            {
                var item = (JsonObject)notification.DeepClone();
                item["is_read"] = item["read_by"]!.AsArray().Any(reader => (long)reader! == userId);
                item.Remove("read_by");
                return item;
            }).ToList()
        })));
        app.MapPost("api/launcher/notifications/read", (HttpRequest http, ReadRequest request) => Signed(http, userId =>
        {
            var read = Data.Notifications.Where(notification => request.Ids?.Contains((long)notification["id"]!) == true).ToList();
            foreach (var readers in read.Select(notification => notification["read_by"]!.AsArray()).Where(readers => readers.All(reader => (long)reader! != userId)))
            {
                readers.Add(userId);
            }

            return Results.Json(new { Data = new { Marked = read.Count } });
        }));
        app.MapGet("api/launcher/club/summary", (HttpRequest http) => Signed(http, userId =>
            ClubOf(userId) is { } club ? Results.Json(new { Data = club }) : Error(404, "not_found", "عضویتی در باشگاه ندارید.")));

        app.MapPost("api/launcher/sale-items/{id:long}/claims", (HttpRequest http, long id) => Signed(http, userId =>
        {
            if (Data.Products.FirstOrDefault(product => product.Id == id) is not { } product)
            {
                return Error(404, "not_found", "این محصول در فروشگاه نیست.");
            }

            return !product.IsFree
                ? Error(422, "not_free", "این محصول رایگان نیست؛ برای دریافت آن باید خرید کنید.")
                : Results.Json(new { Data = new { (AccessOf(userId, product) ?? Grant(userId, product, "claim")).AccessId } });
        }));
        app.MapPost("api/launcher/sale-items/{id:long}/checkout", (HttpRequest http, long id) => Signed(http, userId =>
        {
            if (Data.Products.FirstOrDefault(product => product.Id == id) is not { } product)
            {
                return Error(404, "not_found", "این محصول در فروشگاه نیست.");
            }

            if (product.IsFree)
            {
                return Error(422, "free_item", "این محصول رایگان است و خرید لازم ندارد.");
            }

            return AccessOf(userId, product) is { Source: not "vip" }
                ? Error(409, "already_owned", "این محصول را قبلاً خریده‌اید.")
                : BeginCheckout(http, new Checkout(userId, product.Id, null, false));
        }));
        app.MapPost("api/launcher/mods/{modId:long}/checkout", (HttpRequest http, long modId) => Signed(http, userId =>
        {
            var product = Data.Products.FirstOrDefault(product => product.Mods.Any(mod => (long)mod["id"]! == modId));
            var mod = product?.Mods.First(mod => (long)mod["id"]! == modId);
            if (product is null || mod is null || AccessOf(userId, product) is null)
            {
                return Error(403, "forbidden", "برای خرید این ماد، ابتدا بازی آن را در حساب خود داشته باشید.");
            }

            var type = (string?)mod["access"]?["type"];
            if (type == "granted" && (bool?)ModFor(mod, userId)["access"]!["locked"] == true)
            {
                Data.ModGrants.Add(new ModGrantData { UserId = userId, ModId = modId, Source = "granted" });
            }

            return type == "purchase" && (bool?)ModFor(mod, userId)["access"]!["locked"] == true
                ? BeginCheckout(http, new Checkout(userId, product.Id, modId, false))
                : Results.Json(new { Data = new { LauncherModId = modId, BrowserUrl = (string?)null, State = (string?)null, ExpiresAt = (DateTimeOffset?)null } });
        }));
        app.MapPost("api/launcher/checkouts/consume", (HttpRequest http, ConsumeRequest request) => Signed(http, userId =>
        {
            if (request.State is null || !_checkouts.TryGetValue(request.State, out var checkout) || checkout.UserId != userId)
            {
                return Error(404, "checkout_not_found", "سفارشی با این مشخصات یافت نشد.");
            }

            if (!checkout.Paid)
            {
                return Error(402, "payment_required", "پرداخت این سفارش هنوز انجام نشده است.");
            }

            var product = Data.Products.First(product => product.Id == checkout.SaleItemId);
            if (checkout.ModId is { } modId)
            {
                if (Data.ModGrants.All(grant => grant.UserId != userId || grant.ModId != modId))
                {
                    Data.ModGrants.Add(new ModGrantData { UserId = userId, ModId = modId, Source = "purchase" });
                }
            }
            else if (AccessOf(userId, product) is not { Source: not "vip" })
            {
                Data.Accesses.RemoveAll(access => access.UserId == userId && access.SaleItemId == product.Id);
                Grant(userId, product, "purchase");
            }

            return Results.Json(new
            {
                Data = new
                {
                    PurchaseAccessId = AccessOf(userId, product)!.AccessId,
                    SaleItemId = product.Id,
                    LauncherModId = checkout.ModId,
                    ModGrantSource = checkout.ModId is null ? null : "purchase"
                }
            });
        }));
    }

    /// <summary>Runs the route for the bearer's user, under the data lock; 401 without a valid token.</summary>
    private IResult Signed(HttpRequest http, Func<long, IResult> route)
    {
        if (Authenticate(http) is not { } session)
        {
            return Unauthenticated();
        }

        lock (_gate)
        {
            return route(session.UserId);
        }
    }

    /// <summary>A route about one of the user's accesses; 403 for an access id that is not the user's.</summary>
    private IResult Owned(HttpRequest http, long accessId, Func<ProductData, long, IResult> route) => Signed(http, userId =>
        Data.Products.FirstOrDefault(product => AccessOf(userId, product)?.AccessId == accessId) is { } product
            ? route(product, userId)
            : Error(403, "forbidden", "این محصول در حساب شما نیست."));

    private static IResult Paged(List<JsonObject> items, int? page, int? perPage)
    {
        var size = Math.Clamp(perPage ?? 15, 1, 100);
        var lastPage = Math.Max(1, (items.Count + size - 1) / size);
        var current = Math.Clamp(page ?? 1, 1, lastPage);
        return Results.Json(new
        {
            Data = items.Skip((current - 1) * size).Take(size),
            Meta = new { CurrentPage = current, LastPage = lastPage, PerPage = size, Total = items.Count }
        });
    }

    private JsonObject? ClubOf(long userId) => Data.Clubs.FirstOrDefault(club => (long?)club["user_id"] == userId);

    private AccessData? AccessOf(long userId, ProductData product) => Data.Accesses.FirstOrDefault(access =>
        access.UserId == userId && access.SaleItemId == product.Id
        && (access.Source != "vip" || (product.VipEnabled && (bool?)ClubOf(userId)?["vip"]?["active"] == true)));

    private AccessData Grant(long userId, ProductData product, string source)
    {
        var access = new AccessData
        {
            UserId = userId,
            SaleItemId = product.Id,
            AccessId = Data.Accesses.Select(item => item.AccessId).DefaultIfEmpty(5000).Max() + 1,
            Source = source
        };
        Data.Accesses.Add(access);
        return access;
    }

    private JsonObject CatalogItem(ProductData product, long userId)
    {
        var access = AccessOf(userId, product);
        var item = (JsonObject)product.Item.DeepClone();
        item["ownership"] = new JsonObject { ["owned"] = access is not null, ["has_access"] = access is not null, ["access_id"] = access?.AccessId };
        item["actions"] = new JsonObject
        {
            ["can_buy"] = !product.IsFree && access is null or { Source: "vip" },
            ["can_claim"] = product.IsFree && access is null,
            ["can_install"] = access is not null
        };
        item["vip_access"] = new JsonObject { ["enabled"] = product.VipEnabled, ["unlocked_by_subscription"] = access?.Source == "vip" };
        return item;
    }

    private static JsonObject LibraryItem(ProductData product, AccessData access) => new()
    {
        ["access_id"] = access.AccessId,
        ["product"] = new JsonObject { ["id"] = product.Item["product_id"]?.DeepClone(), ["title"] = product.Item["title"]?.DeepClone(), ["slug"] = product.Slug, ["picture_id"] = null },
        ["sale_item"] = new JsonObject
        {
            ["id"] = product.Id,
            ["sku"] = product.Sku,
            ["title"] = product.Item["title"]?.DeepClone(),
            ["edition_key"] = product.Item["edition_key"]?.DeepClone(),
            ["version"] = product.Item["version"]?.DeepClone(),
            ["description"] = product.Item["excerpt"]?.DeepClone()
        },
        ["files"] = new JsonArray(product.Manifest["download"]!["files"]!.AsArray().Select(file => (JsonNode)new JsonObject
        {
            ["id"] = file!["file_id"]?.DeepClone(),
            ["title"] = file["title"]?.DeepClone(),
            ["file_name"] = file["file_name"]?.DeepClone(),
            ["size_bytes"] = file["size_bytes"]?.DeepClone()
        }).ToArray())
    };

    // A mod as this user sees it: locked until bought or granted, unless it is free.
    private JsonObject ModFor(JsonObject mod, long userId)
    {
        var item = (JsonObject)mod.DeepClone();
        var access = item["access"]!.AsObject();
        var free = (string?)access["type"] == "free";
        var granted = Data.ModGrants.Any(grant => grant.UserId == userId && grant.ModId == (long)mod["id"]!);
        access["locked"] = !free && !granted;
        access["unlock_source"] = free ? "free" : granted ? "role" : null;
        return item;
    }

    private IResult BeginCheckout(HttpRequest http, Checkout checkout)
    {
        var state = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        _checkouts[state] = checkout;
        LastCheckoutState = state;
        return Results.Json(new
        {
            Data = new
            {
                LauncherModId = checkout.ModId,
                BrowserUrl = $"https://{http.Host}/checkout/{state}",
                State = state,
                ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(30)
            }
        });
    }

    private sealed record Checkout(long UserId, long SaleItemId, long? ModId, bool Paid);

    private sealed record ReadRequest(long[]? Ids);

    private sealed record ConsumeRequest(string? State);
}
