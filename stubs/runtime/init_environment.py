"""Stand-in for the bot service's environment init (the real service cannot be had here).

Standard library only: `init_environment.py --project-root DIR` creates the SQLite store
DIR/data/wxbot.db and a non-empty Qdrant folder DIR/data/qdrant/. The offline models cannot be had
here, so a blank placeholder stands where the client looks for each one. Prints a line a step.
"""
import argparse
import os
import sqlite3


def touch(path):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    open(path, "ab").close()


def main():
    parser = argparse.ArgumentParser(prog="init_environment")
    parser.add_argument("--project-root", required=True)
    args = parser.parse_args()
    data = os.path.join(os.path.abspath(args.project_root), "data")

    db = os.path.join(data, "wxbot.db")
    os.makedirs(data, exist_ok=True)
    with sqlite3.connect(db) as conn:
        conn.execute("CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT)")
    print("sqlite ready: " + db, flush=True)

    qdrant = os.path.join(data, "qdrant", "meta.json")
    if not os.path.exists(qdrant):
        os.makedirs(os.path.dirname(qdrant), exist_ok=True)
        with open(qdrant, "w", encoding="utf-8") as f:
            f.write('{"collections": {}}\n')
    print("qdrant ready: " + os.path.dirname(qdrant), flush=True)

    for model in (("models", "sparse", "config.json"), ("models", "reranker", "model.onnx")):
        path = os.path.join(data, *model)
        touch(path)
        print("model placeholder: " + path, flush=True)
    return 0


if __name__ == "__main__":
    raise SystemExit(main())
