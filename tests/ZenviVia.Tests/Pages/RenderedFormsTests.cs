/*
 * Drives the app's pages by reading the forms they render and posting those forms back, so each
 * handler gets exactly the fields its markup carries. Most tests build an AppFactory, either
 * exploring in an isolated folder or with some services replaced. They then fetch a page, take one
 * form's fields with RenderedForm.Fields (keyed by a fragment of its action or a field name),
 * change a field, post it, and check the redirect Location and what the DataService now holds. Two
 * tests skip HTTP and call a page model's handler over a hand-built DefaultHttpContext. The
 * phone-balance tests share ImportASealedBalance and carry one cookie dictionary through every
 * RunPage call.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Primitives;
using ZenviVia.Pages;
using ZenviVia.Core;
using ZenviVia.Services;

namespace ZenviVia.Tests.Pages;

/// <summary>Forms of the data-safety and phone pages posted as the page renders them: each handler
/// receives the fields it reads.</summary>
public class RenderedFormsTests
{
    /// <summary>
    /// Builds a fresh factory and starts exploring in an isolated folder, asserting that this
    /// succeeded, so the pages the test loads run over that folder. The DataService is handed back
    /// so the test can read what the handlers wrote; the caller disposes the returned factory.
    /// </summary>
    private static AppFactory Exploring(out DataService data)
    {
        var app = new AppFactory();
        data = app.Services.GetRequiredService<DataService>();
        Assert.True(data.StartExploreInIsolatedFolder().Success);
        return app;
    }

    /// <summary>Exploring, the vault's checklist is read-only for an unactivated copy outside
    /// Development (the survivor's view); under Development the holder's edit form shows. A Ready
    /// item edited there stays Ready.</summary>
    [Fact]
    public async Task EditingAVaultChecklistItemSavesOverIt()
    {
        // WithWebHostBuilder returns a derived factory; that one is disposed and its services are
        // read, so the assertions see the data the pages write.
        using var app = new AppFactory().WithWebHostBuilder(b => b.UseEnvironment("Development"));
        var data = app.Services.GetRequiredService<DataService>();
        Assert.True(data.StartExploreInIsolatedFolder().Success);
        // The ItemId returned by the save picks which item's edit form the page renders.
        int id = data.SaveHouseholdHandoffItem(new HouseholdHandoffItem { Section = "Documents", Title = "Will", Status = "Ready" }).ItemId;
        // Redirects are not followed so the Location of the save's response can be asserted.
        var client = app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // The fields include whatever hidden inputs the form rendered, such as the item's id and
        // status; only the title is changed, so the status posted is the one the page wrote.
        var form = RenderedForm.Fields(await client.GetStringAsync($"/Vault?editId={id}"), "action=\"/Vault?handler=Save\"");
        form["title"] = "Will and testament";
        var saved = await client.PostAsync("/Vault?handler=Save", new FormUrlEncodedContent(form));
        Assert.Equal("/Vault", saved.Headers.Location?.OriginalString);
        // Single shows the save replaced the item rather than adding a second one.
        var item = Assert.Single(data.GetHouseholdHandoff().Items);
        Assert.Equal((id, "Will and testament", "Ready"), (item.ItemId, item.Title, item.Status));
    }

    /// <summary>Exploring: a room signal on /Actions is snoozed from its form as rendered (its keys carried, the
    /// days left as offered), then listed as hidden, and shown again from the hidden signal's form.</summary>
    [Fact]
    public async Task ASignalIsSnoozedAndShownAgainFromTheActionsPage()
    {
        using var app = Exploring(out var data);
        var client = app.NoRedirectClient();
        // The snooze form is posted untouched: its dismissal and recurrence keys and its days
        // value are the ones the page rendered.
        var snooze = RenderedForm.Fields(await client.GetStringAsync("/Actions"), "action=\"/Actions?handler=SnoozeSignal\"");
        var snoozed = await client.PostAsync("/Actions?handler=SnoozeSignal", new FormUrlEncodedContent(snooze));
        // The redirect returns to the signal's anchor on /Actions rather than to the top of the
        // page.
        Assert.Equal("/Actions#action-signal-bridge-title", snoozed.Headers.Location?.OriginalString);
        var hidden = Assert.Single(data.LoadSignalDismissals());
        // The expected keys are read back from the posted dictionary, so the stored dismissal must
        // carry exactly what the form held; the end date is seven days from today.
        Assert.Equal((snooze["dismissalKey"], snooze["recurrenceKey"], DateTime.Today.AddDays(7)), (hidden.DismissalKey, hidden.RecurrenceKey, hidden.SnoozeUntil));

        // The page is fetched again because the ShowSignal form is taken from the page as it
        // renders once the signal is hidden.
        var show = RenderedForm.Fields(await client.GetStringAsync("/Actions"), "action=\"/Actions?handler=ShowSignal\"");
        var shown = await client.PostAsync("/Actions?handler=ShowSignal", new FormUrlEncodedContent(show));
        Assert.Equal("/Actions#action-signal-bridge-title", shown.Headers.Location?.OriginalString);
        // Showing the signal removes its dismissal record rather than leaving an expired one.
        Assert.Empty(data.LoadSignalDismissals());
    }

    /// <summary>
    /// Writing the restore-incomplete marker makes the recovery gate fail. /RecoverAccounts then
    /// renders a set-aside form; posting it with the typed confirmation clears the marker and lets
    /// ordinary requests through again.
    /// </summary>
    [Fact]
    public async Task AnUnfinishedRestoreIsSetAsideFromRecoverAccountsWithItsTypedConfirmation()
    {
        using var app = Exploring(out var data);
        data.WriteAccountSourceRestoreIncompleteMarker("A restore was started and has not been confirmed complete.");
        var gate = app.Services.GetRequiredService<AccountSourceRecoveryGate>();
        // EnsureRecovered is called directly so the gate has read the marker before any request;
        // the Failed state is the precondition for this page's form.
        gate.EnsureRecovered(data);
        Assert.Equal(AccountSourceRecoveryState.Failed, gate.State);
        var client = app.NoRedirectClient();

        var form = RenderedForm.Fields(await client.GetStringAsync("/RecoverAccounts"), "action=\"/SetAsideUnfinishedChange\"");
        // The confirmation is left blank in the rendered form and must be typed; the exact text is
        // required.
        form["confirmation"] = "SET ASIDE";
        var setAside = await client.PostAsync("/SetAsideUnfinishedChange", new FormUrlEncodedContent(form));
        Assert.Equal("/DataHealth#set-aside", setAside.Headers.Location?.OriginalString);
        Assert.False(data.HasAccountSourceRestoreIncompleteMarker);
        // With the marker gone, the gate no longer holds back ordinary requests.
        Assert.True(gate.AllowsOrdinaryRequests);
    }

    /// <summary>This computer's key store, kept in memory.</summary>
    private sealed class KeyStore : IDataKeyProtector
    {
        /// <summary>
        /// Availability is fixed at true so encryption can be enabled without a machine key store.
        /// </summary>
        public bool IsAvailable => true;
        /// <summary>
        /// Each byte is XORed with one fixed byte, and XOR with the same value undoes itself, which
        /// is why Unprotect simply calls Protect.
        /// </summary>
        public byte[] Protect(byte[] plaintext) => plaintext.Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(byte[] ciphertext) => Protect(ciphertext);
    }

    /// <summary>
    /// Builds an encrypted folder with a confirmed recovery key, takes a backup, and interrupts a
    /// keyed restore so it is left able to finish. The page model's Finish handler is then given
    /// the key's groups as form fields and completes it.
    /// </summary>
    [Fact]
    public void AnInterruptedRestoreIsFinishedWithTheRecoveryKeyTypedInItsForm()
    {
        // The in-memory KeyStore replaces the data key protector so EnableEncryption works on any
        // machine.
        using var app = new AppFactory().WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<IDataKeyProtector>(new KeyStore())));
        var data = app.Services.GetRequiredService<DataService>();
        // One account row is written first so there is data to encrypt, back up and restore.
        File.WriteAllText(Path.Combine(data.DataFolder, "accounts.csv"),
            "AccountId,AccountName,Institution,AccountType,AccountSubtype,Owner,Last4,APY,OpenedDate,Notes,Closed,LinkedPartnerId\n1,Joint Checking,Bank,Liquid,Checking,Joint,4821,0.01%,2013-06-14,,false,\n");
        data.EnableEncryption(usePassphrase: false);
        var setup = new RecoveryKeySetupService();
        setup.Create(data);
        // Current names which two groups the confirmation asks for, counted from one; the sheet
        // text split on '-' gives the groups in order, so FirstGroup 3 would post groups[2].
        var pending = setup.Current(data)!;
        string[] groups = setup.TakeSheetText(data)!.Split('-');
        setup.Confirm(data, groups[pending.FirstGroup - 1], groups[pending.SecondGroup - 1]);
        var backups = app.Services.GetRequiredService<BackupService>();
        string archive = backups.CreateBackup().FileName;
        // The restore with the key stops as it starts replacing the folder.
        backups.KeyedRestoreStep = step => { if (step == "replacing") throw new IOException("stopped"); };
        // The restore is called through IBackupService, and its RestoreFailedException is
        // swallowed because only the state it leaves behind is under test.
        try { ((IBackupService)backups).RestoreWithRecoveryKey(archive, string.Join('-', groups), "CLEAN RESTORE"); } catch (RestoreFailedException) { }
        // The hook is cleared so the Finish step below is not stopped too.
        backups.KeyedRestoreStep = null;
        // CanFinish is the state the Finish handler acts on; a null description would mean nothing
        // is left to finish.
        Assert.True(backups.DescribeKeyedRestoreExits()!.CanFinish);

        // Behind the gate, through the page model, from this computer: the key typed into the Finish form's nine boxes.
        var http = new DefaultHttpContext { RequestServices = app.Services };
        // A DefaultHttpContext starts with no connection or host details, so the loopback address,
        // port 80 and the localhost host are set by hand to describe a request from this machine.
        http.Connection.RemoteIpAddress = IPAddress.Loopback;
        http.Connection.LocalPort = 80;
        http.Request.Host = new HostString("localhost");
        // Each group becomes its own field named rk plus its one-based position (rk1, rk2, …), in
        // the order the groups appear on the sheet.
        http.Request.Form = new FormCollection(groups.Select((g, i) => ($"rk{i + 1}", g)).ToDictionary(f => f.Item1, f => new StringValues(f.Item2)));
        // The page model is built over the app's own BackupService, DataService and gate so it
        // acts on the interrupted restore; NullLogger drops its log output.
        var page = new RestoreIncompleteModel(backups, data, app.Services.GetRequiredService<AccountSourceRecoveryGate>(),
            NullLogger<RestoreIncompleteModel>.Instance) { PageContext = new PageContext { HttpContext = http } };
        // The handler's return value is ignored; the outcome is read from DoneTitle.
        page.OnPostFinish();
        Assert.Equal("Restore finished.", page.DoneTitle);
        // Once finished, no keyed restore exit is left to describe.
        Assert.Null(backups.DescribeKeyedRestoreExits());
    }

    /// <summary>The licence's household, as an activated copy reports it to the phone pages.</summary>
    private sealed class Household : IMobileSyncActivationContext
    {
        /// <summary>
        /// Returns fixed licence and household identifiers whatever the flag says, so the phone
        /// pages act for household hh_1, the household of the paired device registered in the
        /// tests.
        /// </summary>
        public MobileSyncActivationSnapshot CaptureMobileSyncActivation(bool mutationGateAlreadyHeld = false) => new("gp_live_test", "hh_1");
    }

    /// <summary>
    /// Begin on the continuity page model creates an enrollment offer for a paired phone. A fresh
    /// P-256 key then signs a response to that offer, and InspectEnrollment, given the serialized
    /// response as the picked file, must read back a record equal to it.
    /// </summary>
    [Fact]
    public void APhonesEnrollmentResponseIsInspectedFromThePickedFile()
    {
        using var app = new AppFactory().WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<IMobileSyncActivationContext>(new Household())));
        var data = app.Services.GetRequiredService<DataService>();
        // Registers phone_1 under hh_1 so Begin finds the device named by DeviceId in the reported
        // household.
        app.Services.GetRequiredService<MobilePairedDeviceRegistry>().Upsert(new MobilePairedDeviceRecord(
            "hh_1", "phone_1", "Phone", "token", Convert.ToBase64String(new byte[32]), DateTimeOffset.UtcNow, null, "https://relay.test", "vk_1", 1, false));
        // Behind the gate, through the page model: Begin makes the offer the phone answers.
        var begun = new PhoneContinuityModel(data, app.Services) { DeviceId = "phone_1", SourceHouseholdId = Guid.NewGuid().ToString("D") };
        begun.OnPostBegin();
        // A null Error means Begin produced the Offer that the response below answers.
        Assert.Null(begun.Error);

        using var phone = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        byte[] key = ContinuityFileV1.PublicKey(phone);
        // The response is first built with an empty signature; it names the key as
        // "phone-signing:" plus the key's hash and carries the public key in base64, and
        // ResponseBytes of this unsigned record are what get signed.
        var unsigned = new ContinuityEnrollmentResponse(begun.Offer!, "phone-signing:" + ContinuityFileV1.Hash(key), Convert.ToBase64String(key), "");
        // `with` copies the record with only Signature replaced; the IEEE P1363 format gives the
        // fixed-length r-then-s concatenation instead of DER.
        var response = unsigned with { Signature = Convert.ToBase64String(phone.SignData(ProtectedPhoneContinuityKeyCustodian.ResponseBytes(unsigned),
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) };
        // The serialized response is UTF-8 encoded into the bytes of the picked file.
        byte[] file = System.Text.Encoding.UTF8.GetBytes(ProtectedPhoneContinuityKeyCustodian.Serialize(response));

        // The FormFile wraps the whole byte array from offset zero, under the bound property's
        // name PickedFile.
        var inspected = new PhoneContinuityModel(data, app.Services) { PickedFile = new FormFile(new MemoryStream(file), 0, file.Length, "PickedFile", "phone.gpmresponse") };
        inspected.OnPostInspectEnrollment();
        Assert.Null(inspected.Error);
        // Record equality compares every member, so the inspected response must match the signed
        // one field for field, signature included.
        Assert.Equal(response, inspected.EnrollmentResponse);
    }

    /// <summary>Behind the gate: a phone paired as the app pairs it seals a balance with ContinuityFileV1.Seal; the file
    /// is imported from /PhoneContinuity's upload form as rendered and accepted from its accept form, and the
    /// balance lands on the account.</summary>
    [Fact]
    public async Task APhonesSealedBalanceIsImportedAndAcceptedFromTheRenderedForms()
    {
        // TestServices registers both replacements on the factory itself before its host is built.
        using var app = new AppFactory { TestServices = s => s.AddSingleton<IMobileSyncActivationContext>(new Household()).AddSingleton<IDataKeyProtector>(new KeyStore()) };
        var data = app.Services.GetRequiredService<DataService>();
        data.EnableEncryption(usePassphrase: false);
        int accountId = data.CreateAccount("Joint Checking", "Liquid", "Checking", "Bank", "Joint", "4821", "");
        // The cookie dictionary carries the session between RunPage calls, so the import, the
        // review and the accept arrive as one user's requests.
        var cookies = new Dictionary<string, string>();
        string location = await ImportASealedBalance(app, accountId, cookies);

        // The slice from the first '?' keeps only the query string, for example "?handoffId=…",
        // and reopens the review for that handoff.
        var (_, page, _) = await app.RunPage("/PhoneContinuity", location[location.IndexOf('?')..], cookies);
        // The Accept form is found by the closing fragment of its action and posted with every
        // field it rendered.
        var (_, accepted, _) = await app.RunPage("/PhoneContinuity", "?handler=Accept", cookies,
            new FormUrlEncodedContent(RenderedForm.Fields(page, "handler=Accept\"")));
        Assert.Contains("The reviewed balance was accepted on this desktop.", accepted);
        var balance = Assert.Single(data.LoadAccountBalances());
        // The stored balance carries the account, date and amount that were sealed on the phone.
        Assert.Equal((accountId, new DateTime(2026, 3, 31), 1234.56m), (balance.AccountId, balance.AsOfDate, balance.Balance));
    }

    /// <summary>An account merge stopped after its intent was written, then a phone balance's Accept posted as rendered
    /// stopped after the balance was saved. Started again, the merge waits on the phone hold; Record Accepted, posted
    /// from /PhoneContinuity's rendered form through the gates by an unactivated user, records the decision as
    /// accepted and lifts the hold.</summary>
    [Fact]
    public async Task ASavedBalanceHeldByAnUnfinishedMergeIsRecordedAsAcceptedThroughTheGates()
    {
        using var app = new AppFactory { TestServices = s => s.AddSingleton<IMobileSyncActivationContext>(new Household()).AddSingleton<IDataKeyProtector>(new KeyStore()) };
        var data = app.Services.GetRequiredService<DataService>();
        data.EnableEncryption(usePassphrase: false);
        int accountId = data.CreateAccount("Joint Checking", "Liquid", "Checking", "Bank", "Joint", "4821", "");
        int oldId = data.CreateAccount("Old Checking", "Liquid", "Checking", "Bank", "Joint", "1357", "");
        var cookies = new Dictionary<string, string>();
        string location = await ImportASealedBalance(app, accountId, cookies);
        // Throwing at "after-intent-write" stops the merge with its intent recorded but not
        // applied.
        data.AccountSourceMutationCheckpoint = step => { if (step == "after-intent-write") throw new IOException("stopped"); };
        // Preview supplies the plan hash that Apply requires for the same pair of accounts.
        string plan = data.PreviewCanonicalAccountMerge(oldId, accountId, "USD", "v1").PlanHash;
        Assert.Throws<IOException>(() => data.ApplyCanonicalAccountMerge(oldId, accountId, "USD", "v1", plan));
        bool balanceSaved = false;
        // The flag is checked before it is set, so the write of account_balances.csv itself goes
        // through and only a later write to the continuity inbox throws. The Accept below is
        // therefore left with its balance saved but its decision unrecorded.
        data.DataFileMutationCheckpoint = (_, file) =>
        {
            if (balanceSaved && file == DataService.ContinuityInboxFile) throw new IOException("stopped");
            balanceSaved |= file == "account_balances.csv";
        };
        var (_, page, _) = await app.RunPage("/PhoneContinuity", location[location.IndexOf('?')..], cookies);
        // This Accept is expected to stop partway, so its response is not checked.
        await app.RunPage("/PhoneContinuity", "?handler=Accept", cookies, new FormUrlEncodedContent(RenderedForm.Fields(page, "handler=Accept\"")));

        // A derived factory with no added configuration builds a new host over the same data,
        // standing for a restart; its services are new instances, which is why the hold is read
        // from restarted.Services.
        using var restarted = app.WithWebHostBuilder(_ => { });
        // `new()` infers WebApplicationFactoryClientOptions; redirects are not followed.
        var client = restarted.CreateClient(new() { AllowAutoRedirect = false });
        // The /Accept form, found by its AgreedToAll field, is posted with that box set to true
        // before the continuity page is opened.
        var accept = RenderedForm.Fields(await client.GetStringAsync("/Accept"), "AgreedToAll");
        accept["AgreedToAll"] = "true";
        await client.PostAsync("/Accept", new FormUrlEncodedContent(accept));
        // The RecordAccepted form is taken from the page as the restarted app renders it.
        var form = RenderedForm.Fields(await client.GetStringAsync("/PhoneContinuity"), "handler=RecordAccepted\"");
        var recorded = await client.PostAsync("/PhoneContinuity?handler=RecordAccepted", new FormUrlEncodedContent(form));
        Assert.Contains("it is now recorded as accepted, and the phone balance hold is cleared", await recorded.Content.ReadAsStringAsync());
        // ContinuityHold.None is the state with no phone hold left.
        Assert.Equal(ContinuityHold.None, restarted.Services.GetRequiredService<DataService>().ReadContinuityHold());
    }

    /// <summary>A phone paired as the app pairs it seals a balance of 1234.56 on 2026-03-31 for the account with
    /// ContinuityFileV1.Seal, and the file is imported from /PhoneContinuity's upload form as rendered; returns where
    /// the import sends the user, the balance's review.</summary>
    private static async Task<string> ImportASealedBalance(AppFactory app, int accountId, Dictionary<string, string> cookies)
    {
        // The same pairing as in the inspection test, so the custodian's Begin finds phone_1 in
        // hh_1.
        app.Services.GetRequiredService<MobilePairedDeviceRegistry>().Upsert(new MobilePairedDeviceRecord(
            "hh_1", "phone_1", "Phone", "token", Convert.ToBase64String(new byte[32]), DateTimeOffset.UtcNow, null, "https://relay.test", "vk_1", 1, false));
        // The custodian is the app's own instance, so the offer and confirmation are held by the
        // same app that later imports the file.
        var keys = app.Services.GetRequiredService<ProtectedPhoneContinuityKeyCustodian>();
        // The offer supplies the recipient public key, target household hash and pairing id used
        // in the binding below.
        var offer = keys.Begin("hh_1", "phone_1", Guid.NewGuid().ToString("D"));
        using var phone = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        byte[] phoneKey = ContinuityFileV1.PublicKey(phone);
        var unsigned = new ContinuityEnrollmentResponse(offer, "phone-signing:" + ContinuityFileV1.Hash(phoneKey), Convert.ToBase64String(phoneKey), "");
        var response = unsigned with { Signature = Convert.ToBase64String(phone.SignData(ProtectedPhoneContinuityKeyCustodian.ResponseBytes(unsigned),
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) };
        // Confirm completes the enrollment with the response and its fingerprint, pairing the
        // phone key before any file is sealed.
        keys.Confirm("hh_1", response, ProtectedPhoneContinuityKeyCustodian.ResponseFingerprint(response));

        byte[] recipient = Convert.FromBase64String(offer.RecipientPublicKey);
        // The binding's fields come from the offer, both public keys enter only as hashes, and the
        // timestamp is UTC to the millisecond with a trailing Z.
        var binding = new ContinuityBinding(offer.SourceHouseholdId, offer.TargetHouseholdHash, "phone_1", offer.PairingId,
            ContinuityFileV1.Hash(phoneKey), ContinuityFileV1.Hash(recipient), Guid.NewGuid().ToString("D"), 1,
            DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"), Guid.NewGuid().ToString("D"));
        // The proposal gives the account id with date and amount as strings; Seal combines it with
        // the binding, the recipient key and the phone's key into the file's bytes.
        byte[] file = ContinuityFileV1.Seal(binding, new ContinuityBalanceProposal("balance_proposal_v1", accountId, "2026-03-31", "1234.56"), recipient, phone);

        // The page is loaded first so the Import form's rendered fields can be sent with the
        // upload.
        var (_, page, _) = await app.RunPage("/PhoneContinuity", cookies: cookies);
        var upload = new MultipartFormDataContent();
        // Each rendered field becomes a multipart string part under its own name.
        foreach (var (name, value) in RenderedForm.Fields(page, "handler=Import\"")) upload.Add(new StringContent(value), name);
        // The file part is named PickedFile, and its file name is the handoff id followed by the
        // format's extension.
        upload.Add(new ByteArrayContent(file), "PickedFile", binding.HandoffId + ContinuityFileV1.FileExtension);
        var (_, _, location) = await app.RunPage("/PhoneContinuity", "?handler=Import", cookies, upload);
        // Import redirects to the review for this handoff; that location is returned so callers
        // can reopen it with the same cookies.
        Assert.Equal($"/PhoneContinuity?handoffId={binding.HandoffId}", location);
        return location!;
    }
}
