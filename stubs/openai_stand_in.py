#!/usr/bin/env python3
"""Stand-in for the OpenAI Responses API, with no model behind it.

Answers POST /v1/responses on 127.0.0.1 in the form Engine.RequestOnce parses. A plain text input
gets "OK". An input_image is read by Debian's tesseract-ocr, and each text block becomes one
receipt record of the schema that Engine.Schema describes. A missing or empty Bearer key gets
HTTP 401. Usage: python3 stubs/openai_stand_in.py [PORT]   (default 8787)
"""
import base64, csv, io, json, os, re, subprocess, sys, tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

NUMBER = r"-?\d+(?:\.\d+)?"


def amount_after(word, text):
    m = re.search(r"\b" + word + r"\b\D*?(" + NUMBER + ")", text, re.I)
    return float(m.group(1)) if m else None


def blocks(jpg):
    """Text blocks of the image as (lines, box), with the page width and height."""
    with tempfile.NamedTemporaryFile(suffix=".jpg") as f:
        f.write(jpg)
        f.flush()
        tsv = subprocess.run(["tesseract", f.name, "stdout", "tsv"], capture_output=True, text=True, check=True).stdout
    rows = list(csv.DictReader(io.StringIO(tsv), delimiter="\t", quoting=csv.QUOTE_NONE))
    page = next(r for r in rows if r["level"] == "1")
    found = {}
    for r in rows:
        if r["level"] == "2":
            found[r["block_num"]] = ({}, tuple(int(r[k]) for k in ("left", "top", "width", "height")))
        elif r["level"] == "5" and r["text"].strip():
            found[r["block_num"]][0].setdefault((r["par_num"], r["line_num"]), []).append(r["text"].strip())
    result = [([" ".join(w) for w in lines.values()], box) for lines, box in found.values() if lines]
    return result, int(page["width"]), int(page["height"])


def record(lines, box, width, height, categories):
    text = "\n".join(lines)
    has = lambda word: re.search(r"\b" + word + r"\b", text, re.I) is not None
    date = re.search(r"\d{4}-\d{2}-\d{2}", text)
    return {
        "date": date.group(0) if date else "",
        "supplier": lines[0],
        "category": next((c for c in categories if has(re.escape(c))), "Other review"),
        "description": "",
        "currency": "CAD" if has("CAD") else "USD" if has("USD") else "",
        "documentType": "Paid receipt" if has("PAID") else "Invoice" if has("INVOICE") else "Receipt",
        "payment": "", "reference": "", "notes": "",
        "type": "Refund" if has("REFUND") else "Expense",
        "net": amount_after("SUBTOTAL", text), "gst": amount_after("GST", text), "pst": amount_after("PST", text),
        "hst": amount_after("HST", text), "rounding": None, "total": amount_after("TOTAL", text), "paid": None,
        "x": box[0] / width, "y": box[1] / height, "width": box[2] / width, "height": box[3] / height,
    }


def answer(body):
    if isinstance(body.get("input"), str):
        return "OK"
    parts = [p for item in body["input"] for p in item["content"]]
    instruction = " ".join(p["text"] for p in parts if p["type"] == "input_text")
    listed = re.search(r"Category choose from: (.*?)\. ", instruction)
    categories = listed.group(1).split(", ") if listed else []
    receipts = []
    for p in parts:
        if p["type"] == "input_image":
            found, width, height = blocks(base64.b64decode(p["image_url"].split(",", 1)[1]))
            receipts += [record(lines, box, width, height, categories) for lines, box in found]
    return json.dumps({"receipts": receipts})


class Handler(BaseHTTPRequestHandler):
    def send(self, code, payload):
        data = json.dumps(payload).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.path.rstrip("/") != "/v1/responses":
            return self.send(404, {"error": {"message": "Unknown path", "type": "invalid_request_error"}})
        key = self.headers.get("Authorization", "")
        if not key.startswith("Bearer ") or not key[7:].strip():
            return self.send(401, {"error": {"message": "Missing API key", "type": "invalid_request_error"}})
        text = answer(json.loads(body))
        self.send(200, {"status": "completed", "output": [{"type": "message", "content": [{"type": "output_text", "text": text}]}]})


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8787
    print(f"OpenAI stand-in on http://127.0.0.1:{port}/v1", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
