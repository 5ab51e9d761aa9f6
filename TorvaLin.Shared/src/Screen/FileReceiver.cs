using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorvaLin.Shared.Screen;

/// <summary>
/// El lado que recibe. Lo que el otro equipo informa de cada archivo se revisa contra los límites
/// antes de empezar, y se vuelve a revisar mientras llegan los datos: bytes que sobran o un archivo
/// que no es el que toca. Lo que se recibe se guarda en un nombre nuevo, así que un archivo que ya
/// existe no se toca. Si el envío se corta, el archivo a medias se borra.
/// </summary>
/// <remarks>
/// Hilos: se llama desde el hilo de lectura del socket; <see cref="Active"/>, <see cref="HoldAcks"/>,
/// <see cref="CancelAll"/>, <see cref="Cancel"/> y <see cref="TryTakeControl"/> se llaman desde el
/// hilo de control, y puede que desde el de la interfaz. Todo lo del disco se resuelve bajo un
/// candado; los avisos salen despues, en el orden en que pasaron, sin que un candado ajeno quede
/// metido: empezar uno nuevo desde dentro de <see cref="Finished"/> es posible.
/// <para/>
/// Sobre la ocupación del disco: al comenzar se exige el total más un resto de 32 MiB. Si después
/// una escritura falla, se vuelve a mirar el lugar libre para decir si faltó espacio (NoSpace) o
/// falló el disco (Disk), y el equipo que envía es avisado. Si el sistema no responde se sigue
/// adelante y el error de la escritura hace de red de seguridad.
/// </remarks>
public sealed class FileReceiver
{
	// Respuestas pendientes de salir; con la cola llena, las que siguen se descartan.
	private const int MaxReplies = 64;

	private readonly TransferSide _side;
	private readonly ITransferFiles _files;
	private readonly System.Func<TransferInfo, string?> _destination;
	private readonly object _gate = new();
	private readonly TransferEvents _events = new();
	private readonly Queue<TransferFrame> _replies = new();
	private Job? _active;

	// Con esto encendido, después del primer reconocimiento no salen otros hasta que se apague;
	// las respuestas en cola salen igual.
	private bool _holdAcks;

	public FileReceiver(TransferSide side, ITransferFiles files,
	                    System.Func<TransferInfo, string?> destination)
	{
		_side = side;
		_files = files;
		_destination = destination;
	}

	public event System.Action<TransferInfo>? Started;
	public event System.Action<TransferProgress>? Progress;
	public event System.Action<TransferFileDone>? FileDone;
	public event System.Action<TransferResult>? Finished;

	/// <summary>Un pedido rechazado antes de empezar.</summary>
	public event System.Action<TransferRefusal>? Refused;

	/// <summary>El envío en curso, o <c>null</c>.</summary>
	public TransferInfo? Active
	{
		get { lock (_gate) return _active?.Info; }
	}

	/// <summary>Si los reconocimientos se retienen después del primero.</summary>
	public bool HoldAcks
	{
		get { lock (_gate) return _holdAcks; }
		set { lock (_gate) _holdAcks = value; }
	}

	/// <summary>Si el pedido puede recibirse aquí, sin mirar el espacio.</summary>
	public static bool CanReceive(TransferSide side, TransferPurpose purpose) =>
		FileSender.CanSend(TransferTypes.Other(side), purpose);

	// ------------------------------------------------------------------ inicio

	public void OnBegin(TransferManifest manifest)
	{
		// Events are raised after the lock is released, so handlers can call back into this
		// receiver.
		lock (_gate) Begin(manifest);
		_events.Raise();
	}

	private void Begin(TransferManifest m)
	{
		if (_active is not null)
		{
			// A repeated manifest for the running transfer is ignored without a reply. A different
			// id gets Busy, and the running transfer is left alone.
			if (_active.Id != m.Id) Reply(CancelFrame(m.Id, TransferError.Busy));
			return;
		}

		var count = m.Files.Count;
		var names = new string[count];
		var sizes = new long[count];
		System.Int64 total = 0;
		var error = TransferError.None;

		if (!TransferIds.IsFrom(m.Id, TransferTypes.Other(_side))) error = TransferError.Protocol;
		else if (!CanReceive(_side, m.Purpose)) error = TransferError.NotAllowed;
		else if (count == 0) error = TransferError.Empty;
		else if (count > 2000) error = TransferError.TooMany;

		for (var i = 0; i < count && error == TransferError.None; i++)
		{
			var size = m.Files[i].Size;
			// Each size is checked against the 4 GiB per-file cap before it is added, so the
			// running total cannot overflow. Example: three 3 GiB files pass one by one, but the
			// third brings the total to 9 GiB, above the 8 GiB cap, so the result is TooBig.
			if (size < 0 || size > 4294967296L || (total += size) > 8589934592L)
			{
				error = TransferError.TooBig;
				continue;
			}
			var name = TransferNames.Sanitize(m.Files[i].Name);
			if (name is null) error = TransferError.BadName;
			else { names[i] = name; sizes[i] = size; }
		}

		// names[0] is null when the first file failed its checks, so top falls back to "". tops is
		// counted only when every name is valid, so Top never receives a null.
		var top = count > 0 && names[0] is { } first ? TransferNames.Top(first) : "";
		var tops = error == TransferError.None
			? names.Select(TransferNames.Top).Distinct(System.StringComparer.OrdinalIgnoreCase).Count() : 0;
		var info = new TransferInfo(m.Id, m.Purpose, false, count, total, top, tops);

		// El destino se consulta solo si lo anterior está en orden: para la interfaz es una
		// pregunta, y no se la distrae con pedidos que iban a rechazarse igual.
		string? destination = null;
		var createdFolder = false;
		if (error == TransferError.None)
		{
			destination = _destination(info);
			if (string.IsNullOrEmpty(destination)) error = TransferError.NotAllowed;
		}
		// Un disco lleno se informa al otro equipo con su motivo. Se mira antes de crear la
		// carpeta, para no dejarla hecha si no hay lugar. Si el sistema no contesta se sigue
		// como si hubiera.
		if (error == TransferError.None)
		{
			try
			{
				// The margin is 32 MiB, so 100 MiB of files needs 132 MiB free. A null from
				// FreeBytes means unknown, and the check is skipped.
				if (_files.FreeBytes(destination!) is { } free && free < total + 33554432L)
					error = TransferError.NoSpace;
				else if (!_files.DirectoryExists(destination!))
				{
					_files.CreateDirectory(destination!);
					createdFolder = true;
				}
			}
			catch (System.Exception e) when (TransferPlan.IsDiskError(e))
			{
				error = TransferError.Disk;
			}
		}

		if (error != TransferError.None)
		{
			Reply(CancelFrame(m.Id, error));
			var refusal = new TransferRefusal(info, error);
			_events.Add(() => Refused?.Invoke(refusal));
			return;
		}

		_active = new Job(info, destination!, names, sizes) { CreatedFolder = createdFolder };
		_events.Add(() => Started?.Invoke(info));
	}

	// ------------------------------------------------------------------ datos

	public void OnData(in FileChunk chunk)
	{
		lock (_gate)
		{
			var job = _active;
			if (job is null || job.Id != chunk.Id) return;

			var length = chunk.Data.Length;
			// An empty chunk is also treated as a protocol error. Written counts only the current
			// file, while Received counts the whole transfer.
			if (chunk.Index != job.Index || length == 0 || job.Written + length > job.Sizes[job.Index])
			{
				// Más bytes de los anunciados, o un archivo que no es el que toca: el otro equipo
				// no está diciendo lo mismo que el manifiesto. No se confía en el resto.
				Fail(job, TransferError.Protocol, tellPeer: true);
			}
			else
			{
				try
				{
					Open(job);
					job.Stream!.Write(chunk.Data.Span);
					job.Written += length;
					job.Received += length;
					// An ack is requested once 32 KiB (32768 bytes) has arrived since the last one
					// sent.
					if (job.Received - job.LastAcked >= 32768L) job.AckDue = true;
					ReportProgress(job);
				}
				catch (System.Exception e) when (TransferPlan.IsDiskError(e))
				{
					Fail(job, DiskError(job), tellPeer: true);
				}
			}
		}
		_events.Raise();
	}

	public void OnEnd(in FileEnd end)
	{
		lock (_gate)
		{
			var job = _active;
			if (job is null || job.Id != end.Id) return;

			if (end.Index != job.Index || (end.Ok && job.Written != job.Sizes[job.Index]))
				Fail(job, TransferError.Protocol, tellPeer: true);
			else
			{
				try { EndFile(job, end.Ok); }
				catch (System.Exception e) when (TransferPlan.IsDiskError(e))
				{
					Fail(job, DiskError(job), tellPeer: true);
				}
			}
		}
		_events.Raise();
	}

	private void EndFile(Job job, bool ok)
	{
		var name = job.Names[job.Index];
		var size = job.Sizes[job.Index];

		if (ok)
		{
			Open(job);            // también para el archivo vacío: sin datos el END llega igual
			var stream = job.Stream!;
			job.Stream = null;
			stream.Dispose();     // se cierra antes de marcarlo
			var stored = job.Path!;
			_files.MarkFromOtherPc(stored);
			job.Stored.Add(stored);
			// Each top-level folder is listed once. A loose file is listed by its own full path.
			if (!job.TopLevel.Contains(job.TopPath!)) job.TopLevel.Add(job.TopPath!);
			job.FilesOk++;
		}
		else
		{
			DropPartial(job);
		}

		var done = new TransferFileDone(job.Id, job.Info.Purpose, false, name, size, ok);
		_events.Add(() => FileDone?.Invoke(done));

		job.Path = job.TopPath = null;
		job.Written = 0;
		job.Index++;
		job.AckDue = true;    // el ACK que contesta al END lo confirma también

		if (job.Index < job.Names.Length)
		{
			ReportProgress(job);
			return;
		}

		// _active is cleared before Report runs, so a Finished handler can start a new transfer.
		// The final ack goes through Reply because AckDue no longer applies once _active is null.
		_active = null;
		RemoveEmptyFolders(job);
		Reply(new TransferFrame(TransferTypes.FileAck(_side),
			new FileAck(job.Id, job.Received, (ushort)job.FilesOk, FileAck.FlagAccepted | FileAck.FlagDone).ToBytes()));
		Report(job, TransferError.None);
	}

	// ------------------------------------------------------------------ disco

	private void Open(Job job)
	{
		if (job.Stream is not null) return;

		var parts = job.Names[job.Index].Split('/');
		var dir = job.Folder;
		string topPath;

		if (parts.Length > 1)
		{
			// La carpeta de arriba recibe un nombre libre una sola vez por envío; las de adentro
			// se usan tal cual.
			if (!job.TopFolders.TryGetValue(parts[0], out var topName))
			{
				// The predicate rejects names already taken in this transfer and names that exist
				// on disk. A null result means no free name was found.
				topName = TransferNames.Unique(parts[0], false,
					n => job.TopUsed.Contains(n) || Exists(Path.Combine(job.Folder, n)))
					?? throw new System.IO.IOException("no queda un nombre libre para la carpeta");
				job.TopFolders[parts[0]] = topName;
				job.TopUsed.Add(topName);
			}
			dir = topPath = Path.Combine(job.Folder, topName);
			MakeFolder(job, dir);
			for (var j = 1; j < parts.Length - 1; j++)
			{
				dir = Path.Combine(dir, parts[j]);
				MakeFolder(job, dir);
			}
		}
		else topPath = "";

		// Nombre libre para el archivo: si va suelto se evitan también los nombres ya usados
		// arriba en este envío; dentro de una carpeta, solo los que ya existen allí.
		var loose = parts.Length == 1;
		var file = parts[^1];
		// A retry happens only when CreateNew throws IOException and the file now exists, for at
		// most 8 retries. Any other failure propagates.
		for (var attempt = 0; ; attempt++)
		{
			var name = TransferNames.Unique(file, true,
				n => (loose && job.TopUsed.Contains(n)) || Exists(Path.Combine(dir, n)))
				?? throw new System.IO.IOException("no queda un nombre libre para el archivo");
			var path = Path.Combine(dir, name);
			try
			{
				job.Stream = _files.CreateNew(path);
			}
			catch (System.IO.IOException) when (attempt < 8 && _files.FileExists(path))
			{
				// Alguien lo tomó entre la consulta y la creación: se vuelve a consultar.
				continue;
			}
			job.Path = path;
			if (loose) job.TopUsed.Add(name);
			// For a loose file TopPath is the file itself; otherwise it is the top folder.
			job.TopPath = loose ? path : topPath;
			return;
		}
	}

	private bool Exists(string path) => _files.FileExists(path) || _files.DirectoryExists(path);

	private void MakeFolder(Job job, string dir)
	{
		if (_files.DirectoryExists(dir)) return;
		_files.CreateDirectory(dir);
		job.CreatedDirs.Add(dir);
	}

	// ------------------------------------------------------------------ cancelación

	/// <summary>Recibido del otro equipo.</summary>
	public void OnCancel(in FileCancel cancel)
	{
		// A peer cancel with no reason is reported as Cancelled.
		var reason = cancel.Reason == TransferError.None ? TransferError.Cancelled : cancel.Reason;
		lock (_gate)
		{
			var job = _active;
			if (job is not null && job.Id == cancel.Id) Fail(job, reason, tellPeer: false);
		}
		_events.Raise();
	}

	/// <summary>Por la interfaz: corta el envío y se avisa al otro equipo. Devuelve si había uno con ese id.</summary>
	public bool Cancel(uint id, TransferError reason = TransferError.Cancelled)
	{
		var stopped = false;
		lock (_gate)
		{
			var job = _active;
			if (job is not null && job.Id == id) { Fail(job, reason, tellPeer: true); stopped = true; }
		}
		_events.Raise();
		return stopped;
	}

	public void CancelAll(TransferError reason, bool tellPeer = true)
	{
		lock (_gate)
		{
			if (_active is not null) Fail(_active, reason, tellPeer);
			// Without a peer to tell, replies queued earlier are dropped as well.
			if (!tellPeer) _replies.Clear();
		}
		_events.Raise();
	}

	// ------------------------------------------------------------------ canal unificado

	/// <summary>La siguiente trama de control a enviar: primero las respuestas en cola, después el
	/// reconocimiento pendiente.</summary>
	public bool TryTakeControl(out TransferFrame frame)
	{
		lock (_gate)
		{
			if (_replies.TryDequeue(out frame)) return true;
			var job = _active;
			// While HoldAcks is on, only the first accept goes out. AckDue stays set, so switching
			// it off sends the latest Received.
			if (job is { AckDue: true } && !(_holdAcks && job.AcceptSent))
			{
				job.AckDue = false;
				job.AcceptSent = true;
				job.LastAcked = job.Received;
				frame = new TransferFrame(TransferTypes.FileAck(_side),
					new FileAck(job.Id, job.Received, (ushort)job.FilesOk, FileAck.FlagAccepted).ToBytes());
				return true;
			}
			return false;
		}
	}

	private TransferFrame CancelFrame(uint id, TransferError reason) =>
		new(TransferTypes.FileCancel(_side), new FileCancel(id, reason).ToBytes());

	private void Reply(TransferFrame frame)
	{
		// At most 64 replies wait here; any beyond that are not queued.
		if (_replies.Count < MaxReplies) _replies.Enqueue(frame);
	}

	// ------------------------------------------------------------------ avisos

	private void ReportProgress(Job job)
	{
		// El índice se limita al último archivo: al terminar, el aviso queda en él.
		var count = job.Names.Length;
		// After the last file Index equals count, so this keeps the index inside the arrays.
		var index = System.Math.Min(job.Index, count - 1);
		var p = new TransferProgress(job.Id, job.Received, job.Info.TotalBytes, index, count, job.Names[index]);
		// Progress is raised only when the percent or the file changes.
		if (p.Percent == job.LastPercent && index == job.LastIndex) return; // nada que contar todavía
		job.LastPercent = p.Percent;
		job.LastIndex = index;
		_events.Add(() => Progress?.Invoke(p));
	}

	/// <summary>Termina el envío en curso. Solo si <paramref name="job"/> sigue siendo el de turno.</summary>
	private void Fail(Job job, TransferError reason, bool tellPeer)
	{
		// Because of this check, a second Fail for the same job does nothing.
		if (!ReferenceEquals(_active, job)) return;   // ya terminó
		_active = null;
		DropPartial(job);
		RemoveEmptyFolders(job);
		if (tellPeer) Reply(CancelFrame(job.Id, reason));
		Report(job, reason);
	}

	/// <summary>Se deja el archivo a medias a la basura: lo escrito por completo ya quedó aparte.</summary>
	private void DropPartial(Job job)
	{
		var stream = job.Stream;
		job.Stream = null;
		try { stream?.Dispose(); }
		catch (System.Exception e) when (TransferPlan.IsDiskError(e)) { /* el borrado igual manda */ }
		if (job.Path is { } path) _files.DeleteFile(path);
		job.Path = null;
	}

	/// <summary>
	/// Borra las carpetas que este envío creó y quedaron vacías, nunca las que ya estaban. La de
	/// destino, si la creó, solo cuando no se guardó ningún archivo.
	/// </summary>
	private void RemoveEmptyFolders(Job job)
	{
		// Folders are removed in reverse order of creation, so inner ones go before their parents.
		for (var i = job.CreatedDirs.Count - 1; i >= 0; i--) _files.DeleteDirectoryIfEmpty(job.CreatedDirs[i]);
		if (job.CreatedFolder && job.Stored.Count == 0) _files.DeleteDirectoryIfEmpty(job.Folder);
	}

	/// <summary>
	/// Qué decir cuando una escritura falla: NoSpace si el lugar libre no alcanza para lo que falta
	/// del archivo, si no Disk.
	/// </summary>
	private TransferError DiskError(Job job)
	{
		try
		{
			var left = job.Sizes[job.Index] - job.Written;
			// The threshold never drops below 32 KiB. Example: with 10 KiB left and 20 KiB free,
			// the result is NoSpace.
			return _files.FreeBytes(job.Folder) is { } free && free < System.Math.Max(left, 32768L)
				? TransferError.NoSpace : TransferError.Disk;
		}
		catch (System.Exception e) when (TransferPlan.IsDiskError(e)) { return TransferError.Disk; }
	}

	private void Report(Job job, TransferError error)
	{
		var result = new TransferResult(job.Info, error, job.FilesOk, job.Received,
			job.Folder, job.Stored.ToArray(), job.TopLevel.ToArray());
		_events.Add(() => Finished?.Invoke(result));
	}

	// --------------------------------------------------------- estado del envío

	private sealed class Job
	{
		public readonly TransferInfo Info;
		public readonly string Folder;
		public readonly string[] Names;
		public readonly long[] Sizes;
		public bool CreatedFolder;
		public int Index;
		public System.IO.Stream? Stream;
		public string? Path;
		public string? TopPath;
		public long Written;
		public long Received;
		public long LastAcked;
		public int FilesOk;
		public bool AckDue;
		public bool AcceptSent;
		public int LastPercent;
		public int LastIndex;
		/// <summary>
		/// Names are compared without regard to case, so "A" and "a" count as the same top folder.
		/// </summary>
		public readonly Dictionary<string, string> TopFolders = new(System.StringComparer.OrdinalIgnoreCase);
		public readonly HashSet<string> TopUsed = new(System.StringComparer.OrdinalIgnoreCase);
		public readonly List<string> CreatedDirs = new();
		public readonly List<string> Stored = new();
		public readonly List<string> TopLevel = new();

		public Job(TransferInfo info, string folder, string[] names, long[] sizes)
		{
			Info = info;
			Folder = folder;
			Names = names;
			Sizes = sizes;
			AckDue = true;          // el reconocimiento inicial
			LastPercent = LastIndex = -1;
		}

		public uint Id => Info.Id;
	}
}
