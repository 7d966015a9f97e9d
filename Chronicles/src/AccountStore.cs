/*
 * Keeps each account as a pretty-printed JSON file named after the lowercased username, and runs
 * every read and write under one lock. The constructor and every public operation first replay
 * pending commit journals, so callers see multi-account saves fully applied. Single saves write a
 * flushed temp file and swap it in, keeping the previous file as .bak. SaveMany records all
 * payloads in a journal whose rename to .commit is the point of no return, then applies and
 * deletes it. Authenticate both registers and verifies PBKDF2-SHA256 hashes, while CreateCharacter
 * only edits the in-memory account.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Chronicles
{
    public sealed class AccountStore
    {
        readonly string folder;
        /// <summary>
        /// C# locks are reentrant for the same thread, so the nested lock in
        /// RecoverCommittedTransactions and the Save call inside Authenticate do not block
        /// themselves.
        /// </summary>
        readonly object gate = new object();
        public AccountStore(string folder)
        {
            // Resolved once against the current directory, so later working-directory changes do
            // not move the store.
            this.folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(this.folder);
            // Finishes any journal left by an earlier run before the store serves a request.
            RecoverCommittedTransactions();
        }
        /// <summary>
        /// Lowercasing maps "User_1" and "user_1" to the same file.
        /// </summary>
        string FileFor(string username) { return Path.Combine(folder, username.ToLowerInvariant() + ".json"); }
        /// <summary>
        /// \z anchors at the true end, so a trailing newline is rejected, and the character set
        /// allows no dots or path separators.
        /// </summary>
        public static bool ValidUser(string username) { return username != null && Regex.IsMatch(username, @"^[a-zA-Z0-9_]{3,24}\z"); }
        static byte[] Hash(string password, byte[] salt, int iterations)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256))
                return pbkdf2.GetBytes(32);
        }
        public AccountData Authenticate(string username, string password, bool register)
        {
            // Limits are checked before hashing, so a 129-character password never reaches PBKDF2.
            if (!ValidUser(username) || password == null || password.Length < 8 || password.Length > 128)
                throw new InvalidOperationException("Usuario: 3–24 letras, números o _. Contraseña: 8–128 caracteres.");
            username = username.ToLowerInvariant();
            lock (gate)
            {
                RecoverCommittedTransactions();
            string path = FileFor(username);
            if (register)
            {
                if (File.Exists(path)) throw new InvalidOperationException("Ese usuario ya existe.");
                // Each new account gets its own 32-byte salt from the cryptographic RNG.
                byte[] salt = new byte[32]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
                var account = new AccountData { username = username, salt = Convert.ToBase64String(salt) };
                account.passwordHash = Convert.ToBase64String(Hash(password, salt, account.iterations));
                Save(account); return account;
            }
            AccountData data = null;
            if (File.Exists(path))
            {
                try { data = JsonUtility.FromJson<AccountData>(File.ReadAllText(path)); }
                catch (Exception e) { throw new IOException("No se puede leer la cuenta. Revisa la copia .bak del servidor.", e); }
                // Iterations outside 100000 to 1000000 fail here, before any derivation runs with
                // that count.
                if (data == null || data.schema != 1 || data.characters == null || data.iterations < 100000 || data.iterations > 1000000)
                    throw new IOException("Formato de cuenta inválido.");
            }
            // For an unknown user the hash still runs, with a zero salt and 210000 iterations, so
            // a missing account does similar work to a wrong password and ends in the same
            // message.
            byte[] hash = Hash(password, data == null ? new byte[32] : Convert.FromBase64String(data.salt), data != null ? data.iterations : 210000);
            byte[] expected = data == null ? new byte[32] : Convert.FromBase64String(data.passwordHash);
            // Differences are ORed over every byte rather than stopping at the first mismatch;
            // seeding with the XOR of the lengths makes arrays of unequal length fail even when
            // their shared prefix matches.
            int diff = hash.Length ^ expected.Length;
            for (int i = 0; i < hash.Length && i < expected.Length; i++) diff |= hash[i] ^ expected[i];
            if (data == null || diff != 0) throw new InvalidOperationException("Usuario o contraseña incorrectos.");
                return data;
            }
        }
        public void Save(AccountData account)
        {
            // Only the username is checked here; schema and character list are not validated on
            // this path.
            if (!ValidUser(account.username)) throw new InvalidOperationException("Identificador de cuenta inválido.");
            lock (gate)
            {
                RecoverCommittedTransactions();
                WriteAccount(account.username, JsonUtility.ToJson(account, true));
            }
        }
        string JournalFolder { get { return Path.Combine(folder, ".transactions"); } }
        /// <summary>
        /// FileMode.Create truncates any stale temp file, and Flush(true) pushes the bytes to disk
        /// before returning, so the later rename never exposes a partial payload.
        /// </summary>
        static void DurableWrite(string path, string text)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }
        void WriteAccount(string username, string payload)
        {
            string path = FileFor(username); string temp = path + ".tmp";
            DurableWrite(temp, payload);
            // Replace keeps the previous version as .bak; on the first save there is nothing to
            // replace, so a plain move is used.
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
            else File.Move(temp, path);
        }
        /// <summary>Confirma en un diario duradero todas las cuentas antes de aplicarlas. Da visibilidad atómica en éxitos y la recupera tras un corte antes de responder.</summary>
        public void SaveMany(System.Collections.Generic.IEnumerable<AccountData> accounts)
        {
            lock (gate)
            {
                RecoverCommittedTransactions();
                // The sequence is materialized once so validation and journal building see the
                // same accounts.
                AccountData[] values = accounts == null ? null : accounts.ToArray();
                if (values == null) throw new ArgumentNullException("accounts");
                // A batch needs 1 to 64 non-null accounts with schema 1, a character list, valid
                // usernames and no two names equal after lowercasing; otherwise nothing is
                // written.
                if (values.Length == 0 || values.Length > 64 || values.Any(a => a == null || a.schema != 1 || a.characters == null || !ValidUser(a.username))
                    || values.Select(a => a.username.ToLowerInvariant()).Distinct().Count() != values.Length)
                    throw new InvalidOperationException("Cuentas de transacción inválidas.");
                var journal = new TransactionJournal
                {
                    entries = values.Select(a => new TransactionEntry { username = a.username.ToLowerInvariant(), payload = JsonUtility.ToJson(a, true) }).ToArray()
                };
                Directory.CreateDirectory(JournalFolder);
                string commit = Path.Combine(JournalFolder, Guid.NewGuid().ToString("N") + ".commit");
                string temp = commit + ".tmp";
                // El archivo .commit es la decisión duradera. Sólo entonces se aplican los Replace.
                DurableWrite(temp, JsonUtility.ToJson(journal));
                // The rename is the commit point: a crash before it leaves only a .tmp, which
                // recovery ignores, and a crash after it leaves a .commit that the next call
                // applies in full.
                File.Move(temp, commit);
                // After commit, IO and permission failures are only logged; the .commit stays and
                // the next locked call retries it. Other exception types propagate.
                try { ApplyJournal(commit, journal); }
                catch (IOException) { Debug.LogWarning("Transacción confirmada; queda pendiente completar sus archivos. Se recuperará antes de la siguiente operación."); }
                catch (UnauthorizedAccessException) { Debug.LogWarning("Transacción confirmada; revisa los permisos de las cuentas para completar su guardado."); }
            }
        }
        void ApplyJournal(string path, TransactionJournal journal)
        {
            // The whole journal and every entry are checked before any file is written, so one bad
            // entry leaves every account untouched.
            if (journal == null || journal.version != 1 || journal.entries == null || journal.entries.Length == 0 || journal.entries.Length > 64)
                throw new IOException("Diario de transacción inválido.");
            // Case-insensitive, so the same account listed twice in different case is rejected.
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TransactionEntry entry in journal.entries)
            {
                if (entry == null || !ValidUser(entry.username) || !seen.Add(entry.username)) throw new IOException("Cuenta de transacción inválida.");
                AccountData parsed = JsonUtility.FromJson<AccountData>(entry.payload);
                if (parsed == null || !string.Equals(parsed.username, entry.username, StringComparison.OrdinalIgnoreCase)
                    || parsed.schema != 1 || parsed.characters == null) throw new IOException("Contenido de transacción inválido.");
            }
            // Each payload replaces its file whole, so rerunning a partly applied journal reaches
            // the same end state.
            foreach (TransactionEntry entry in journal.entries) WriteAccount(entry.username, entry.payload);
            // Deleted only after every write succeeded; if one throws, the journal remains for the
            // next recovery.
            File.Delete(path);
        }
        void RecoverCommittedTransactions()
        {
            lock (gate)
            {
                if (!Directory.Exists(JournalFolder)) return;
                // Journals run in ordinal file-name order; one that fails validation throws
                // IOException out of whichever public call triggered recovery.
                foreach (string path in Directory.GetFiles(JournalFolder, "*.commit").OrderBy(p => p, StringComparer.Ordinal))
                    ApplyJournal(path, JsonUtility.FromJson<TransactionJournal>(File.ReadAllText(path, System.Text.Encoding.UTF8)));
            }
        }
        /// <summary>Carga la cuenta beneficiaria bajo el mismo bloqueo que una transferencia.</summary>
        public AccountData LoadForSettlement(string username)
        {
            if (!ValidUser(username)) throw new InvalidOperationException("Identificador de cuenta inválido.");
            lock (gate)
            {
                RecoverCommittedTransactions();
                string path = FileFor(username); if (!File.Exists(path)) throw new IOException("La cuenta beneficiaria no existe.");
                var data = JsonUtility.FromJson<AccountData>(File.ReadAllText(path, System.Text.Encoding.UTF8));
                if (data == null || data.schema != 1 || data.characters == null) throw new IOException("Formato de cuenta inválido.");
                return data;
            }
        }
        [Serializable] sealed class TransactionJournal { public int version = 1; public TransactionEntry[] entries; }
        [Serializable] sealed class TransactionEntry { public string username; public string payload; }
        /// <summary>
        /// Takes no lock and saves nothing; the caller must persist the account afterwards, for
        /// example with Save.
        /// </summary>
        public static CharacterData CreateCharacter(AccountData account, string name, int starter, int limit)
        {
            if (account.characters.Count >= limit) throw new InvalidOperationException("Has alcanzado el límite de " + limit + " personajes.");
            if (!Rules.ValidStarter(starter)) throw new InvalidOperationException("Inicial inválido.");
            // Null becomes an empty string, which then fails the pattern; trimming also strips a
            // trailing newline that $ would otherwise accept.
            name = (name ?? "").Trim();
            // \p{L} admits letters of any script, plus digits, space, underscore and hyphen.
            if (!Regex.IsMatch(name, @"^[\p{L}0-9 _-]{3,20}$")) throw new InvalidOperationException("Nombre: entre 3 y 20 letras o números.");
            if (account.characters.Any(c => string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Ya tienes un personaje con ese nombre.");
            // A fresh id, the starter's special move and the fixed spawn point (500, 0, 110) are
            // set before normalization.
            var c = new CharacterData { id = Guid.NewGuid().ToString("N"), name = name, starter = starter, equippedMove = (int)Rules.Special(starter), position = new Vector3(500, 0, 110) };
            Rules.NormalizeCharacter(c);
            // Starter kit: 5 potions, 2 antidotes, 2 clarity and 2 phoenix consumables.
            c.items.Add(Rules.Consumable(ItemKind.Potion, 5));
            c.items.Add(Rules.Consumable(ItemKind.Antidote, 2));
            c.items.Add(Rules.Consumable(ItemKind.Clarity, 2));
            c.items.Add(Rules.Consumable(ItemKind.Phoenix, 2));
            account.characters.Add(c); return c;
        }
    }
}
