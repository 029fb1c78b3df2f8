#!/usr/bin/env bash
# The mail host that ClearPost Native's mail jobs and tests talk to, on this machine only:
# Dovecot (IMAP over TLS on localhost:993) and Postfix (SMTP over implicit TLS on localhost:465,
# authenticating through Dovecot, delivering example.test into the Dovecot mailboxes).
# Two users: alice@example.test / alice-mail-pass and bob@example.test / bob-mail-pass.
# Run as root; every step can run again.
#   scripts/mailhost.sh            install where missing, configure, (re)start both servers
#   scripts/mailhost.sh stop-smtp  stop Postfix        scripts/mailhost.sh start-smtp  start it
#   scripts/mailhost.sh stop-imap  stop Dovecot        scripts/mailhost.sh start-imap  start it
set -euo pipefail

ETC=/etc/clearpost-mailhost
MAIL=/var/lib/clearpost-mailhost/mail
CONF=$ETC/dovecot.conf

# Debian's own Dovecot instance, if its package started one, would hold port 993: only this one runs.
start_imap() { doveadm stop >/dev/null 2>&1 || true; doveadm -c "$CONF" stop >/dev/null 2>&1 || true; dovecot -c "$CONF"; }
start_smtp() { if postfix status >/dev/null 2>&1; then postfix reload >/dev/null 2>&1; else postfix start >/dev/null 2>&1; fi; }

case "${1:-}" in
    stop-smtp) postfix stop >/dev/null 2>&1 || true; exit 0 ;;
    start-smtp) start_smtp; exit 0 ;;
    stop-imap) doveadm -c "$CONF" stop >/dev/null 2>&1 || true; exit 0 ;;
    start-imap) start_imap; exit 0 ;;
esac

need=()
for package in dovecot-imapd dovecot-lmtpd postfix openssl ca-certificates ca-certificates-mono; do
    dpkg -s "$package" >/dev/null 2>&1 || need+=("$package")
done
if [ ${#need[@]} -gt 0 ]; then
    echo "postfix postfix/main_mailer_type select Local only" | debconf-set-selections
    echo "postfix postfix/mailname string localhost" | debconf-set-selections
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

mkdir -p "$ETC" "$MAIL"
getent group vmail >/dev/null || groupadd --system vmail
getent passwd vmail >/dev/null || useradd --system --gid vmail --home-dir "$MAIL" --shell /usr/sbin/nologin vmail
chown -R vmail:vmail "$MAIL"

# A self-signed certificate for localhost, made once and trusted by the system and Mono stores.
if [ ! -f "$ETC/localhost.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost" -keyout "$ETC/localhost.key" -out "$ETC/localhost.crt" 2>/dev/null
    chmod 600 "$ETC/localhost.key"
fi
if ! cmp -s "$ETC/localhost.crt" /usr/local/share/ca-certificates/clearpost-localhost.crt; then
    cp "$ETC/localhost.crt" /usr/local/share/ca-certificates/clearpost-localhost.crt
    update-ca-certificates >/dev/null 2>&1
fi

cat > "$ETC/users" <<'EOF'
alice@example.test:{PLAIN}alice-mail-pass
bob@example.test:{PLAIN}bob-mail-pass
EOF
chmod 640 "$ETC/users"
chgrp dovecot "$ETC/users"
printf 'alice@example.test ok\nbob@example.test ok\n' > "$ETC/mailboxes"

cat > "$CONF" <<EOF
protocols = imap lmtp
listen = 127.0.0.1
base_dir = /run/clearpost-dovecot
log_path = /var/log/clearpost-dovecot.log
ssl = required
ssl_cert = <$ETC/localhost.crt
ssl_key = <$ETC/localhost.key
ssl_dh = </usr/share/dovecot/dh.pem
ssl_min_protocol = TLSv1.2
auth_mechanisms = plain login
mail_location = maildir:$MAIL/%d/%n
mail_uid = vmail
mail_gid = vmail
first_valid_uid = 100
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $ETC/users
}
userdb {
  driver = static
  args = uid=vmail gid=vmail home=$MAIL/%d/%n
}
namespace inbox {
  inbox = yes
  separator = /
  mailbox Drafts {
    special_use = \Drafts
    auto = subscribe
  }
  mailbox Sent {
    special_use = \Sent
    auto = subscribe
  }
  mailbox Trash {
    special_use = \Trash
    auto = subscribe
  }
  mailbox Junk {
    special_use = \Junk
    auto = subscribe
  }
  mailbox Archive {
    special_use = \Archive
    auto = subscribe
  }
}
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    port = 993
    ssl = yes
  }
}
service lmtp {
  unix_listener /var/spool/postfix/private/dovecot-lmtp {
    mode = 0600
    user = postfix
    group = postfix
  }
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}
protocol lmtp {
  postmaster_address = postmaster@example.test
}
EOF

[ -f /etc/postfix/main.cf ] || cp /usr/share/postfix/main.cf.debian /etc/postfix/main.cf
postconf -e \
    "myhostname = localhost" \
    "mydestination = localhost" \
    "inet_interfaces = loopback-only" \
    "inet_protocols = ipv4" \
    "mynetworks = 127.0.0.0/8" \
    "virtual_mailbox_domains = example.test" \
    "virtual_mailbox_maps = texthash:$ETC/mailboxes" \
    "virtual_transport = lmtp:unix:private/dovecot-lmtp" \
    "smtpd_tls_cert_file = $ETC/localhost.crt" \
    "smtpd_tls_key_file = $ETC/localhost.key" \
    "smtpd_tls_security_level = may" \
    "smtpd_sasl_type = dovecot" \
    "smtpd_sasl_path = private/auth" \
    "smtpd_relay_restrictions = permit_mynetworks, permit_sasl_authenticated, reject_unauth_destination" \
    "maillog_file = /var/log/postfix.log"
postconf -M "submissions/inet=submissions inet n - n - - smtpd"
for option in syslog_name=postfix/submissions smtpd_tls_wrappermode=yes smtpd_sasl_auth_enable=yes \
    smtpd_client_restrictions=permit_sasl_authenticated,reject smtpd_relay_restrictions=permit_sasl_authenticated,reject; do
    postconf -P "submissions/inet/$option"
done
postconf -M "postlog/unix-dgram=postlog unix-dgram n - n - 1 postlogd"
newaliases

start_imap
start_smtp
for port in 993 465; do
    for _ in $(seq 1 50); do
        (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break
        sleep 0.2
    done
done
echo "Mail host ready: IMAP localhost:993, SMTP localhost:465 (alice@example.test, bob@example.test)"
