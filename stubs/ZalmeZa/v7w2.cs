/// <summary>
/// Stand-in: the record types of the file lists that the remote DravidorSync agent sends
/// (DravidorStreamReader reads them, RemoteFileSet and SyncEngine act on them). The agent is not
/// part of this project and cannot be had, so the byte values here are this stand-in's own; a
/// replacement agent must send the same ones.
/// </summary>
public enum v7w2 : byte
{
	yk71 = 1,
	z5c = 2,
	koe1 = 3,
	pol1 = 4,
	rbo1 = 5,
	lxo1 = 6,
	uqe2 = 7,
	g3m2 = 8,
	wg72 = 9,
	hfn = 10,
	igq1 = 11,
	kha1 = 12,
	ql82 = 13,
	sl7 = 14,
	y7r = 15,
	z0p = 16,
	zyq2 = 17,
}
