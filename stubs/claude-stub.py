#!/usr/bin/env python3
"""Stand-in for the AI coding command-line tool (Claude Code) that the program runs through the
setting `ClaudeExe` (`AppSettings.ResolveClaudeExe()`).

It takes the arguments and the standard input the program gives it and answers in the formats the
program's own parsers read:
  - the task runner (ClaudeRunner2.ExecuterAsync) and the research agent: stream-json lines whose
    keys and flags are the program's hidden-string accessors, which in this build read as their
    own names (jx, arK, adA, ...; see the README); input is one JSON line per user message
    ({"message":{"role":"user","content":...}}), read until the input closes; each turn also
    reports the 5-hour window's use (the rate-limit event ClaudeUsageReader reads), grown by the
    tokens of the session; with a spending limit (`MaxBudgetOption`), the turn whose cost passes it
    ends the run with the budget result (`bmX`);
  - the one-shot helper (TaskOrchestrator.BranchMerge): the same flags, output format `byQ`, a single JSON
    object holding the result; the content comes as plain text on the input;
  - ClaudeClient: the tool's public flags (-p, --output-format stream-json|json|text,
    --input-format stream-json, --include-partial-messages) with the public keys (type, result,
    usage, ...);
  - `--version`;
  - `auth status --json`, `auth login`, `auth logout` (Dashboard/ClaudeCli.cs): the sign-in is a plain
    stand-in, a state file in the stand-in's own folder (`CLAUDE_STANDIN_HOME`, else ~/.claude-standin)
    that login writes for the current user, with a plan (the first that the program knows), and
    logout removes.
The answer is computed from the input: it restates the request, counts what it received and lists
the files it was pointed at; nothing is canned. Where the request shows the JSON object it wants
back (a template such as {"titre":"…","items":[{"texte":"…"}]}), the answer is that object filled
from the content: one array entry per line of the content, each "…" the text of that line, a
"a|b" choice its first word, a "<…>" value the name the line gives among those the request lists
after a word of the placeholder (« projet de la liste »: the names written Projet « … »), the entry
left out when the line gives none, other values as the template gives them. Where the content holds
the template itself, its lines are those under its last heading ("… :") that the prompt names. A
task run that may write (the task runner's stream-json run, not limited to reading tools) also makes
a change in its working folder, as a coding tool does: it adds the request to the file CHANGES.md
there. Session ids are derived from the request, or kept when a session is resumed.
Exit code 0 on success, 2 on unreadable input.
"""
import hashlib
import json
import os
import re
import sys
import time
import uuid

HERE = os.path.dirname(os.path.abspath(__file__))
VALUES = os.path.join(HERE, "..", "tools", "string_values.tsv")
# Names that differ only in case from another accessor's read as a token (tools/string_block.py).
TOKENS = os.path.join(HERE, "..", "tools", "string_tokens.tsv")
WINDOW_TOKENS = 200_000


def load_overrides():
    """Accessors whose placeholder is a parsed value instead of the accessor's name."""
    values = {}
    for path in (VALUES, TOKENS):
        try:
            with open(path, encoding="utf-8") as f:
                for line in f:
                    if "\t" in line and not line.startswith("#"):
                        k, v = line.rstrip("\n").split("\t", 1)
                        values[k] = v
        except OSError:
            pass
    return values


OVERRIDES = load_overrides()


def V(name):
    """The text of an accessor in this build: its own name, unless string_values.tsv sets it."""
    return OVERRIDES.get(name, name)


def value_after(args, *flags):
    for flag in flags:
        if flag in args:
            i = args.index(flag)
            if i + 1 < len(args):
                return args[i + 1]
    return None


def text_of_content(content):
    """The text of a user message content: a string, or the text blocks of a list."""
    if isinstance(content, str):
        return content
    parts = []
    images = 0
    if isinstance(content, list):
        for block in content:
            if isinstance(block, dict):
                if isinstance(block.get("text"), str):
                    parts.append(block["text"])
                elif block.get("type") == "image":
                    images += 1
    text = "\n".join(parts)
    if images:
        text += "\n[%d image(s)]" % images
    return text


def read_stream_messages(stream):
    """Each input line is a JSON user message; a line that is not JSON counts as plain text."""
    for line in stream:
        line = line.strip()
        if not line:
            continue
        try:
            obj = json.loads(line)
        except ValueError:
            yield line
            continue
        message = obj.get("message", obj) if isinstance(obj, dict) else obj
        if isinstance(message, dict):
            yield text_of_content(message.get("content", ""))
        else:
            yield str(message)


def words(text):
    return re.findall(r"\w+", text, re.UNICODE)


def json_template(text):
    """The first JSON object written in a text, as a request shows the answer it wants; or None."""
    decoder = json.JSONDecoder()
    for i, c in enumerate(text or ""):
        if c == "{":
            try:
                obj, _ = decoder.raw_decode(text, i)
            except ValueError:
                continue
            if isinstance(obj, dict) and obj:
                return obj
    return None


UNNAMED = object()  # a "<…>" value that the line does not name: its entry is left out


def named(placeholder, request, line):
    """The name the line gives among those the request writes « … » after a word of the placeholder."""
    asked = {w.lower() for w in words(placeholder) if len(w) > 3}
    listed = {n.strip() for w, n in re.findall(r"(\w+)\s*«([^«»]+)»", request) if w.lower() in asked}
    found = [(m.start(), -len(n), n) for n in listed
             for m in [re.search(r"(?<!\w)" + re.escape(n) + r"(?!\w)", line, re.IGNORECASE)] if m]
    return min(found)[2] if found else UNNAMED


def matter(text, prompt):
    """The lines under the last heading ("… :") of a text that the prompt names; else all its lines."""
    lines = text.splitlines()
    asked = {w.lower() for w in words(prompt) if len(w) > 3}
    heads = [i for i, l in enumerate(lines) if l.rstrip().endswith(":") and asked & {w.lower() for w in words(l)}]
    if not heads:
        return lines
    rest = lines[heads[-1] + 1:]
    return rest[:next((i for i, l in enumerate(rest) if l.rstrip().endswith(":")), len(rest))]


def fill(template, lines, line, request=""):
    """The template filled: arrays get one entry per line, "…" the line's text, "a|b" its first choice,
    "<…>" the listed name the line gives (UNNAMED if none)."""
    if isinstance(template, dict):
        filled = {k: fill(v, lines, line, request) for k, v in template.items()}
        return UNNAMED if any(v is UNNAMED for v in filled.values()) else filled
    if isinstance(template, list):
        if not template:
            return []
        return [e for e in (fill(template[0], lines, l, request) for l in lines) if e is not UNNAMED][:8]
    if isinstance(template, str):
        if template[:1] == "<" and template[-1:] == ">":
            return named(template, request, line)
        if "…" in template:
            return line[:200]
        if "|" in template and " " not in template:
            return template.split("|")[0]
    return template


def compose_answer(prompt, content, folders, turn):
    """The reply: the request restated, what was received, and the folders it may read."""
    template = json_template(prompt) or json_template(content)
    if template is not None:
        source = (content or "") if content and content.strip() else (prompt or "")
        lines = source.splitlines() if json_template(prompt) else matter(source, prompt or "")
        lines = [" ".join(l.split()) for l in lines]
        lines = [l for l in lines if len(words(l)) >= 3 and json_template(l) is None]
        filled = fill(template, lines, "%d ligne(s) reçue(s) : %s" % (len(lines), lines[0] if lines else ""),
                      (prompt or "") + "\n" + (content or ""))
        return json.dumps(template if filled is UNNAMED else filled, ensure_ascii=False)
    request = " ".join((prompt or "").split())
    first = request[:200] + ("…" if len(request) > 200 else "")
    lines = []
    if turn > 1:
        lines.append("Message %d reçu." % turn)
    lines.append("Demande : %s" % (first or "(vide)"))
    body = content or ""
    if body.strip():
        body_words = words(body)
        lines.append("Contenu reçu : %d ligne(s), %d mot(s), %d caractère(s)."
                     % (len(body.splitlines()) or 1, len(body_words), len(body)))
        common = sorted({w.lower() for w in words(request) if len(w) > 3} & {w.lower() for w in body_words})
        if common:
            lines.append("Mots de la demande présents dans le contenu : %s." % ", ".join(common[:12]))
    if folders:
        lines.append("Dossiers accessibles : %s." % ", ".join(folders))
    cwd_entries = []
    try:
        cwd_entries = sorted(e for e in os.listdir(os.getcwd()) if not e.startswith("."))
    except OSError:
        pass
    lines.append("Dossier de travail : %s (%d élément(s))." % (os.getcwd(), len(cwd_entries)))
    return "\n".join(lines)


def write_change(request):
    """The change a coding tool makes for a request: the request added to CHANGES.md in the working folder."""
    first = " ".join((request or "").split())[:200] or "(vide)"
    with open(os.path.join(os.getcwd(), "CHANGES.md"), "a", encoding="utf-8") as f:
        f.write("- " + first + "\n")
    return "Fichier modifié : CHANGES.md."


def session_for(prompt, resumed):
    if resumed:
        return resumed
    return str(uuid.uuid5(uuid.NAMESPACE_URL, "claude-stub:" + hashlib.sha256((prompt or "").encode("utf-8")).hexdigest()))


def emit(obj):
    sys.stdout.write(json.dumps(obj, ensure_ascii=False) + "\n")
    sys.stdout.flush()


def cost(tokens_in, tokens_out):
    return round((tokens_in * 3 + tokens_out * 15) / 1_000_000, 6)


def run_hidden(args):
    """The program's own flags (placeholders of its hidden strings)."""
    output = value_after(args, V("BFy"))
    stream_input = value_after(args, V("BXA")) == V("BFZ")
    model = value_after(args, V("BEJ")) or "stub"
    permission = value_after(args, V("BXa")) or "default"
    resumed = value_after(args, V("bml"))
    folders = [args[i + 1] for i, a in enumerate(args[:-1]) if a == V("BXc")]
    # The one-shot helper and the research agent put the request right after the `Bfb` flag.
    request_arg = value_after(args, V("Bfb"))
    system = value_after(args, V("bmL"))
    # The task's spending limit (dollars): once the session's cost passes it, the run ends there.
    budget = value_after(args, V("MaxBudgetOption"))

    if output == V("BFZ"):
        session = None
        turn = 0
        spent = [0, 0]
        spent_usd = 0.0
        messages = read_stream_messages(sys.stdin) if stream_input else iter([sys.stdin.read()])
        for text in messages:
            turn += 1
            prompt = "\n".join(p for p in (request_arg, text if stream_input else None) if p)
            content = "" if stream_input else text
            session = session or session_for((system or "") + prompt, resumed)
            if turn == 1:
                emit({V("jx"): V("bdH"), V("bmn"): V("bLo"), V("bLZ"): session, V("bmO"): permission,
                      "model": model, "cwd": os.getcwd()})
            answer = compose_answer(prompt, content, folders, turn)
            if V("BfA") not in args:
                answer += "\n" + write_change(prompt)
            t_in, t_out = len(words(prompt + " " + content)), len(words(answer))
            usage = {V("BEs"): t_in, V("Bfo"): 0, V("BfP"): 0, V("BEt"): t_out}
            # The 5-hour window's share grows with the tokens of this session, over a window of
            # WINDOW_TOKENS; it resets five hours after the session's first message.
            spent[0] += t_in + t_out
            if turn == 1:
                spent[1] = int(time.time()) + 5 * 3600
            emit({V("jx"): V("bmm"), V("bmr"): {"status": "allowed" if spent[0] < WINDOW_TOKENS else "rejected",
                                                  "rateLimitType": "five_hour", V("Bfd"): spent[1],
                                                  "utilization": round(min(1.0, spent[0] / WINDOW_TOKENS), 4)}})
            emit({V("jx"): V("arK"), V("bLZ"): session,
                  V("KA"): {V("jw"): model, V("SW"): [{V("jx"): V("Sv"), V("Sv"): answer}], V("BER"): usage}})
            spent_usd += cost(t_in, t_out)
            over = budget is not None and spent_usd > float(budget)
            emit({V("jx"): V("adA"), V("bmn"): V("bmX") if over else "success", V("adA"): answer, V("bdd"): over,
                  V("bms"): cost(t_in, t_out), V("bLZ"): session, V("BER"): usage})
            if over:
                break
        if turn == 0:
            sys.stderr.write("no input message\n")
            return 2
        return 0

    content = sys.stdin.read()
    prompt = request_arg or ""
    answer = compose_answer(prompt, content, folders, 1)
    if output == V("byQ"):
        t_in, t_out = len(words(prompt + " " + content)), len(words(answer))
        emit({V("jx"): V("adA"), V("bdd"): False, V("adA"): answer, V("bms"): cost(t_in, t_out),
              V("bLZ"): session_for(prompt, resumed)})
    else:
        sys.stdout.write(answer + "\n")
    return 0


def run_public(args):
    """The tool's public flags, as ClaudeClient passes them."""
    output = value_after(args, "--output-format") or "text"
    stream_input = value_after(args, "--input-format") == "stream-json"
    partial = "--include-partial-messages" in args
    model = value_after(args, "--model") or "stub"
    resumed = value_after(args, "--resume", "-r")
    folders = [args[i + 1] for i, a in enumerate(args[:-1]) if a == "--add-dir"]
    takes_value = {"--model", "--input-format", "--output-format", "--tools", "--settings", "--resume", "-r",
                   "--add-dir", "--permission-mode", "--append-system-prompt", "--system-prompt", "--allowedTools",
                   "--disallowedTools", "--mcp-config", "--agents", "--max-turns"}
    positional = [a for i, a in enumerate(args) if not a.startswith("-") and (i == 0 or args[i - 1] not in takes_value)]
    prompt = positional[-1] if positional else ""

    texts = list(read_stream_messages(sys.stdin)) if stream_input else [sys.stdin.read()]
    content = "\n".join(t for t in texts if t)
    session = session_for(prompt + content, resumed)
    answer = compose_answer(prompt, content, folders, 1)
    t_in, t_out = len(words(prompt + " " + content)), len(words(answer))
    usage = {"input_tokens": t_in, "output_tokens": t_out, "cache_read_input_tokens": 0,
             "cache_creation_input_tokens": 0}
    result = {"type": "result", "subtype": "success", "is_error": False, "result": answer,
              "session_id": session, "total_cost_usd": cost(t_in, t_out), "usage": usage}
    if output == "stream-json":
        emit({"type": "system", "subtype": "init", "session_id": session, "model": model, "cwd": os.getcwd()})
        if partial:
            for piece in re.findall(r"\S+\s*", answer):
                emit({"type": "stream_event", "event": {"type": "content_block_delta",
                                                          "delta": {"type": "text_delta", "text": piece}}})
        emit({"type": "assistant", "session_id": session,
              "message": {"model": model, "role": "assistant", "content": [{"type": "text", "text": answer}],
                          "usage": usage}})
        emit(result)
    elif output == "json":
        emit(result)
    else:
        sys.stdout.write(answer + "\n")
    return 0


def run_auth(args):
    home = os.environ.get("CLAUDE_STANDIN_HOME") or os.path.join(os.path.expanduser("~"), ".claude-standin")
    state = os.path.join(home, "account.json")
    action = args[1] if len(args) > 1 else "status"
    if action == "login":
        os.makedirs(home, exist_ok=True)
        user = os.environ.get("USER") or os.environ.get("USERNAME") or "user"
        with open(state, "w", encoding="utf-8") as f:
            json.dump({"loggedIn": True, "email": user + "@localhost", "subscriptionType": V("GetString508")}, f)
        sys.stdout.write("Signed in as " + user + "@localhost\n")
        return 0
    if action == "logout":
        if os.path.exists(state):
            os.remove(state)
        return 0
    try:
        with open(state, encoding="utf-8") as f:
            account = json.load(f)
    except (OSError, ValueError):
        account = {"loggedIn": False}
    emit(account)
    return 0 if account.get("loggedIn") else 1


def main(argv):
    args = argv[1:]
    try:
        sys.stdin.reconfigure(encoding="utf-8")
        sys.stdout.reconfigure(encoding="utf-8")
    except AttributeError:
        pass
    if args[:1] in (["--version"], ["-v"]):
        sys.stdout.write("2.0.0 (Claude Code stand-in)\n")
        return 0
    if args[:1] == ["auth"]:
        return run_auth(args)
    if V("BFy") in args or V("BFY") in args:
        return run_hidden(args)
    return run_public(args)


if __name__ == "__main__":
    sys.exit(main(sys.argv))
