using System;

namespace ZenviVia.Services;

/// <summary>
/// A normal financial write refused because a restore in this data folder did
/// not finish. The message is already the complete operator-facing sentence.
/// </summary>
public sealed class IncompleteRestoreWriteRefusedException()
    : InvalidOperationException(
        "Nothing was saved. A restore in this data folder did not finish, so BrimeMex "
        + "is keeping balances and totals closed until a restore finishes cleanly. Open "
        + "/RecoverAccounts to see what happened.");
