#!/bin/bash
# Builds the example and runs it against certificates made here with openssl,
# each case in its own HOME (Mono keeps the CurrentUser stores under it).
cd "$(dirname "$0")/.." && dotnet build example -v q -nologo >/dev/null || exit 1
exe=$PWD/example/bin/Debug/net48/Example.exe
T=$(mktemp -d) && trap 'rm -rf "$T"' EXIT && cd "$T" || exit 1
pass=0 fail=0
ca() { openssl req -x509 -newkey rsa:2048 -nodes -keyout $1.key -out $1.crt -subj "/CN=$2" 2>/dev/null; }
# Mono loses a private key whose exponent D is a byte shorter than the modulus: all certificates take one it keeps
until openssl genrsa -out u.key 2048 2>/dev/null; [ $(openssl rsa -in u.key -text -noout | sed -n '/^privateE/,/^prime1/p' | wc -l) -ge 20 ]; do :; done
# user NAME CA CN [DAYS]: a certificate of CN issued by CA, with the key in NAME.pfx
user() {
	openssl req -new -key u.key -subj "/CN=$3" | openssl x509 -req -CA $2.crt -CAkey $2.key -days ${4:-30} -out $1.crt 2>/dev/null
	openssl pkcs12 -export -in $1.crt -inkey u.key -out $1.pfx -passout pass:p \
		-certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
}
trust() { cert-sync --user $1.crt >/dev/null; }
add() { certmgr -add -c -p p My $1.pfx >/dev/null; }
res() { if [ "$2" = "$3" ]; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAIL $1: $2"; fi; }
# run CN SETUP: the example's output and exit code for CN, in a new HOME made by SETUP
run() { export HOME=$(mktemp -d -p "$T"); eval "$2"; out=$(mono "$exe" "$1" <bundle 2>&1); out="$out $?"; }
check() { run "$2" "$4"; res "$1" "$out" "$3"; }
ca S SymeLorCA; ca X "SymeLorCA Test"
user a S Ana; user b S Ana; user e S Ana -1; user x X Ana
for i in 1 2; do
	printf $i | openssl dgst -sha1 -binary >h$i
	printf "<nlid_$i>n$i<HashN>%s</HashN>" $(base64 <h$i) >>bundle
done
v() { base64 -d <<<"$1" >sig && openssl pkeyutl -verify -certin -inkey a.crt -pkeyopt digest:sha1 -in $2 -sigfile sig >/dev/null; }
# sign: each order keeps its text, and its signature verifies against its hash
run Ana "trust S; add a"
set -- $(sed 's|<PotpisN>\([^<]*\)</PotpisN>| \1 |g' <<<"$out")
res sign "$(v "$2" h1 && v "$4" h2 && echo "$1 $3 $5 $#")" "<nlid_1>n1 <nlid_2>n2 0 5"
check empty Ana "Nema instaliranih certifikata! 1" ""
check expired Ana "Certifikati su vremenski istekli! 1" "trust S; add e"
check untrusted Ana "Isuuer certifikata nije Ogledna Ustanova! 1" "add a"
check other-cn Iva "Nema instaliranih certifikata kojima je SubjectCN = Iva! 1" "trust S; add a"
check two Ana "Instalirano je više od jednog certifikata kojima SubjectCN = Ana! 1" "trust S; add a; add b"
check no-key Ana "Valid certificate was not found 1" "trust S; certmgr -add -c My a.crt >/dev/null"
check other-ca Ana "ERR-Issuer Certifikata nije SymeLorCA! 0" "trust X; add x"
echo "$pass passed, $fail failed"
[ $fail = 0 ]
