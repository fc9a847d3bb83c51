#!/usr/bin/env bash
# Builds and starts the host as start.sh does, on its own loopback ports, with copies of example/
# at / and, at /plain, a site whose help page is missing; requests each job with curl and checks
# the lines that it leaves in the site's assemblies.xml.
set -u
cd "$(dirname "$0")/.."
export HTTP_PORT=${TEST_HTTP_PORT:-18080} FCGI_PORT=${TEST_FCGI_PORT:-19000}
tmp=$(mktemp -d)
cp -r example "$tmp/site"
mkdir "$tmp/plain"
cp example/Echo.asmx "$tmp/plain/"
sed 's/href="Help.aspx"/href="Missing.aspx"/' example/web.config > "$tmp/plain/web.config"

./start.sh "$tmp/site" "/plain:$tmp/plain" &
host=$!
trap 'kill $host 2>/dev/null; wait $host; rm -rf "$tmp"' EXIT
for _ in $(seq 120); do
	code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$HTTP_PORT/ready.txt")
	[ "$code" = 404 ] && break
	sleep 1
done

passed=0 failed=0
ok() { echo "ok: $1"; passed=$((passed + 1)); }
fail() { echo "FAILED: $1"; failed=$((failed + 1)); }

# request NAME URL SITE: asks for URL, which must answer 500 naming assemblies.xml, and leaves the
# lines it added to SITE/assemblies.xml in $lines.
request() {
	local before=0 body
	[ -f "$3/assemblies.xml" ] && before=$(wc -l < "$3/assemblies.xml")
	body=$(curl -s -w '\n%{http_code}' "http://127.0.0.1:$HTTP_PORT$2")
	lines=$(tail -n +$((before + 1)) "$3/assemblies.xml" 2>/dev/null)
	if [ "${body##*$'\n'}" = 500 ] && [[ $body == *assemblies.xml* ]]; then
		ok "$1 answers 500 with assemblies.xml"
	else
		fail "$1 answers ${body##*$'\n'}"
	fi
}

# expect NAME N URL TYPE: line N of $lines maps URL to a type whose name is TYPE, in the assembly
# that the type names, for an application without Global.asax.
expect() {
	local line assembly
	line=$(sed -n "$2p" <<< "$lines")
	assembly=$(sed -n 's/.* type="[^,]*, \([^,]*\),.*/\1/p' <<< "$line")
	if [[ -n $assembly && $line == "<page assembly=\"$assembly\" url=\"$3\" type=\"$4, $assembly, "*"\" global=\"System.Web\"/>" ]]; then
		ok "$1"
	else
		fail "$1: got '$line'"
	fi
}

request "root page" /Default.aspx "$tmp/site"
expect "root page is written relative to the site" 1 default.aspx ASP.default_aspx
request "subfolder page" /sub/Page.aspx "$tmp/site"
expect "subfolder page keeps its folder" 1 sub/page.aspx ASP.sub_page_aspx
request "user control" /Header.ascx "$tmp/site"
expect "user control is written" 1 header.ascx ASP.header_ascx

request "web service" /Echo.asmx "$tmp/site"
expect "help page named by web.config comes first, rooted" 1 /help.aspx ASP.help_aspx
expect "service follows the help page" 2 echo.asmx Echo
request "web service again" /Echo.asmx "$tmp/site"
expect "help page is resolved once: the second request writes the service alone" 1 echo.asmx Echo

request "web service of a site with a missing help page" /plain/Echo.asmx "$tmp/plain"
expect "default help page beside machine.config comes first" 1 /defaultwsdlhelpgenerator.aspx ASP.DefaultWsdlHelpGenerator_aspx
expect "service at /plain keeps the leading slash" 2 /echo.asmx Echo

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
